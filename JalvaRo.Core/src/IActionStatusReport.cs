/*
 * Internal contract for reporting an action's success or failure and signalling that events were
 * cached.
 */
using JalvaRo.Model;

using System;

namespace JalvaRo
{
    internal interface IActionStatusReport
    {
        void RaiseFailure(BaseAction action, Exception exception);

        void RaiseSuccess(BaseAction action);

        void EventsCached();
    }
}
