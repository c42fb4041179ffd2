/*
 * Wraps each list of actions in a Batch carrying the write key given at construction, the same key
 * for every batch.
 */
using JalvaRo.Model;
using System.Collections.Generic;

namespace JalvaRo
{
    internal class SimpleBatchFactory : IBatchFactory
    {
        private readonly string _writeKey;

        public SimpleBatchFactory(string writeKey)
        {
            _writeKey = writeKey;
        }

        public Batch Create(List<BaseAction> actions)
        {
            return new Batch(_writeKey, actions);
        }
    }
}
