using System;
using System.Runtime.Serialization;
using System.Text;

namespace JalvaRo
{
    /// <summary>
    /// Exception type representing errors raised by pending writes.
    /// </summary>
    [Serializable]
    internal class PendingWriteException : Exception
    {
        private readonly Exception[] _pendingWritesExceptions;

        /// <summary>
        /// Constructor for <see cref="PendingWriteException"/> class.
        /// </summary>
        /// <param name="pendingWritesExceptions">Array of exceptions which are thrown when
        /// storing the written file to the disk.</param>
        public PendingWriteException(Exception[] pendingWritesExceptions)
            : base("Error during pending writes")
        {
            // Message and ToString read every element, so the array and its entries must be
            // non-null.
            _pendingWritesExceptions = pendingWritesExceptions;
        }

        /// <summary>
        /// Gets the pending writes exceptions.
        /// </summary>
        public Exception[] PendingWritesExceptions => _pendingWritesExceptions;

        /// <summary>
        /// Gets the message that describes the current exception.
        /// </summary>
        /// <returns>The error message that explains the reason for the exception, or
        /// the empty string ("").</returns>
        public override string Message
        {
            get
            {
                // base.Message is used because Message is overridden here, and reading it would
                // recurse. Two failures give the header followed by two " - message" lines.
                var sb = new StringBuilder(base.Message ?? "Error").Append(":");

                foreach (var exception in _pendingWritesExceptions)
                {
                    sb.AppendLine().Append(" - ").Append(exception.Message ?? "<unknown>");
                }

                return sb.ToString();
            }
        }

        /// <summary>
        /// Creates and returns a string representation of the current exception.
        /// </summary>
        /// <returns>A string representation of the current exception.</returns>
        public override string ToString()
        {
            var sb = new StringBuilder(base.Message ?? "Error").Append(":");

            foreach (var exception in _pendingWritesExceptions)
            {
                // Unlike Message, this appends each exception's full ToString, including its stack
                // trace.
                sb.AppendLine().Append(" - ").Append(exception);
            }

            return sb.ToString();
        }

        [Obsolete]
        public override void GetObjectData(SerializationInfo info, StreamingContext context)
        {
            base.GetObjectData(info, context);

            // The entry name is part of the serialized form.
            info.AddValue("PendingWritesExceptions", PendingWritesExceptions);
        }
    }
}
