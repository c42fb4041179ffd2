/*
 * Reads a number from a dictionary by trying several candidate keys in order.
 */
using System;
using System.Collections.Generic;

namespace JalvaRo
{
    internal class Utils
    {
        private Utils()
        {
        }

        public static double GetValue(
            IDictionary<string, Object> data,
            string[] keys,
            double factor = 1,
            double defaultValue = 0
        )
        {
            var value = defaultValue;

            if (data != null && keys != null)
            {
                foreach (var key in keys)
                {
                    if (data.ContainsKey(key))
                    {
                        try
                        {
                            // The first present key whose value converts wins, scaled by factor;
                            // example: keys a and b, a = "x", b = 2, factor 10 gives 20. If no key
                            // works, defaultValue is returned without scaling.
                            value = Convert.ToDouble(data[key]) * factor;
                        }
                        catch
                        {
                            continue;
                        }
                        break;
                    }
                }
            }

            return value;
        }
    }
}
