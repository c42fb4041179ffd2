/*
 * Returns the current UTC time as whole milliseconds since the Unix epoch, dropping fractions.
 */
using System;

namespace JalvaRo
{
    internal class DateTimeExtension
    {
        public static long NowInMilliSec()
        {
            return (long)(DateTime.UtcNow - new DateTime(1970, 1, 1)).TotalMilliseconds;
        }
    }
}
