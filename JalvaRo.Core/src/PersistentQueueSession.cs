/*
 * Holds one unit of work against a queue. Enqueued arrays wait in memory, while each dequeue takes
 * an entry from the queue at once and records an operation. Flush writes each pending array
 * through AcquireWriter, records where it landed and commits every recorded operation as one
 * transaction. Dispose after a successful commit hands nothing back; otherwise the recorded
 * dequeues are put back through Reinstate.
 */
using System;
using System.Collections.Generic;
using System.IO;

namespace JalvaRo
{
    /// <summary>
    /// Enqueued items are written and dequeued items removed for good only at Flush; disposing
    /// without Flush hands the dequeued items back to the queue.
    /// </summary>
    internal class PersistentQueueSession : IPersistentQueueSession
    {
        private readonly IPersistentQueueImpl _queue;
        private readonly List<byte[]> _pendingWrites = new List<byte[]>();
        private readonly List<Operation> _operations = new List<Operation>();
        /// <summary>
        /// The queue's writer as last handed to this session; AcquireWriter replaces it when the
        /// data file rolls over.
        /// </summary>
        private Stream _currentStream;
        private bool _disposed;

        public PersistentQueueSession(IPersistentQueueImpl queue, Stream currentStream)
        {
            _queue = queue;
            _currentStream = currentStream;
        }

        public void Enqueue(byte[] data)
        {
            _pendingWrites.Add(data);
        }

        public byte[] Dequeue()
        {
            var entry = _queue.Dequeue();
            if (entry == null)
            {
                return null;
            }
            _operations.Add(new Operation(OperationType.Dequeue, entry.FileNumber, entry.Start, entry.Length));
            return entry.Data;
        }

        public void Flush()
        {
            try
            {
                foreach (var data in _pendingWrites)
                {
                    _queue.AcquireWriter(_currentStream, stream =>
                    {
                        long start = stream.Position;
                        stream.Write(data, 0, data.Length);
                        stream.Flush();
                        // The file number is read inside the write, before any roll-over, so it
                        // names the file that holds these bytes.
                        _operations.Add(new Operation(OperationType.Enqueue, _queue.CurrentFileNumber, start, data.Length));
                        return stream.Position;
                    }, newStream => _currentStream = newStream);
                }
            }
            catch (Exception e)
            {
                // A failed write skips the commit, and the finally block still clears the pending
                // arrays. Operations already recorded stay in the list, where Dispose can put the
                // dequeued entries back.
                throw new PendingWriteException(new[] { e });
            }
            finally
            {
                _pendingWrites.Clear();
            }

            _queue.CommitTransaction(_operations);
            _operations.Clear();
        }

        public void Dispose()
        {
            if (_disposed)
            {
                return;
            }
            _disposed = true;
            // Reinstate uses only the dequeues. After a successful Flush the list is empty, so
            // nothing is handed back.
            if (_operations.Count > 0)
            {
                _queue.Reinstate(_operations);
                _operations.Clear();
            }
        }
    }
}
