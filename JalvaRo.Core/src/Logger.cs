using System;
using System.Collections.Generic;
using System.Linq;

namespace JalvaRo
{
    /// <summary>
    /// Console log of the library. A message is written as one line when its level is at or under
    /// the level set through SetOutLevel; NONE writes nothing.
    /// </summary>
    public static class Logger
    {
        public enum Level
        {
            NONE,
            ERROR,
            WARN,
            INFO,
            DEBUG
        }

        private static Level _outLevel = Level.NONE;

        public static void SetOutLevel(Level level)
        {
            _outLevel = level;
        }

        public static void Error(string message)
        {
            Write(Level.ERROR, message);
        }

        public static void Warn(string message)
        {
            Write(Level.WARN, message);
        }

        /// <summary>
        /// Details are appended to the line as key=value pairs.
        /// </summary>
        public static void Info(string message, IDictionary<string, object> details = null)
        {
            if (details != null && details.Count > 0)
            {
                message += " " + string.Join(", ", details.Select(entry => $"{entry.Key}={entry.Value}"));
            }
            Write(Level.INFO, message);
        }

        public static void Debug(string message)
        {
            Write(Level.DEBUG, message);
        }

        private static void Write(Level level, string message)
        {
            if (level <= _outLevel)
            {
                Console.WriteLine($"[JalvaRo {level}] {message}");
            }
        }
    }
}
