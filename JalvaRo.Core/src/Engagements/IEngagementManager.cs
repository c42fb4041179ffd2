/*
 * Contract for a disposable component that checks for engagements, given a count.
 */
using System;

namespace JalvaRo.Engagements
{
    internal interface IEngagementManager : IDisposable
    {
        void CheckForEngagements(int count);
    }
}
