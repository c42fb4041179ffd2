using System;

namespace JalvaRo
{
    public class LandaroException : Exception
    {
        public LandaroException(string message) : base(message)
        {
        }

        /// <summary>
        /// The service answered with something other than success.
        /// </summary>
        public class APIException : LandaroException
        {
            public APIException(string code, string message) : base($"{code}: {message}")
            {
            }
        }
    }
}
