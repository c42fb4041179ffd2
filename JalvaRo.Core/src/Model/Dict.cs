/*
 * Dictionary whose Concat adds a pair and returns itself for chaining. Add throws on a duplicate
 * or null key.
 */
using System;
using System.Collections.Generic;

namespace JalvaRo.Model
{
    [Obsolete("Stop Using Dict. Instead use Dictionary<string, object> with Concat method that returns back the dictionary")]
    public class Dict : Dictionary<string, object>
    {
        public Dict Concat(string key, object val)
        {
            Add(key, val);
            return this;
        }
    }
}
