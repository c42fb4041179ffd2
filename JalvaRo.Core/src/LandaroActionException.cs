using JalvaRo.Model;
using System;

namespace JalvaRo
{
    /// <summary>
    /// An action could not be handled; the action travels with the exception to the Failed handler.
    /// </summary>
    public class LandaroActionException : Exception
    {
        public BaseAction Action { get; }

        public LandaroActionException(string message, Exception inner, BaseAction action) : base(message, inner)
        {
            Action = action;
        }

        public class LimitReached : LandaroActionException
        {
            public LimitReached(int limit, Exception inner, BaseAction action)
                : base($"Reached the queue limit of {limit} actions.", inner, action)
            {
            }
        }

        public class ComponentDisable : LandaroActionException
        {
            public ComponentDisable(string type, Exception inner, BaseAction action)
                : base($"{type} is disabled.", inner, action)
            {
            }
        }
    }
}
