/*
 * Contract for building one Batch from a list of actions.
 */
using JalvaRo.Model;

using System.Collections.Generic;

namespace JalvaRo
{
    internal interface IBatchFactory
    {
        Batch Create(List<BaseAction> actions);
    }
}
