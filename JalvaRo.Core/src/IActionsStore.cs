/*
 * Disposable store of actions that can be counted, added to, read a number at a time and trimmed
 * by a count.
 */
using JalvaRo.Model;

using System;
using System.Collections.Generic;

namespace JalvaRo
{
    internal interface IActionsStore : IDisposable
    {
        int Count { get; }

        bool AddAction(BaseAction Action);

        List<BaseAction> GetActions(int ActionCount);
        int RemoveActions(int ToBeRemovedCount);
    }
}
