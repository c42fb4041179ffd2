/*
 * Contracts for a persistent queue that keeps data in files. Sessions enqueue and dequeue byte
 * arrays. The implementation commits groups of operations as transactions, dequeues entries,
 * reinstates operations and lends out a writer over a stream.
 */
using System.IO;
using System;
using Newtonsoft.Json.Bson;
using System.Collections.Generic;
namespace JalvaRo
{
    internal interface IPersistentQueue : IDisposable
    {
        IPersistentQueueSession OpenSession();

        int EstimatedCountOfItemsInQueue { get; }
        IPersistentQueueImpl Internals { get; }
        int MaxFileSize { get; }
    }

    /// <summary>
    /// Backed by byte, so each operation kind fits in a single byte.
    /// </summary>
    internal enum OperationType : byte
    {
        Enqueue = 0x1,
        Dequeue = 0x2,
        Reinstate = 0x3
    }

    /// <summary>
    /// Transaction boundary values: 0 starts a transaction and -1 ends one.
    /// </summary>
    internal enum Marker
    {
        StartTransaction = 0x0,
        EndTransaction = -1
    }

    internal interface IPersistentQueueImpl : IDisposable
    {

        bool TrimTransactionLogOnDispose { get; set; }
        bool ParanoidFlushing { get; set; }
        bool AllowTruncatedEntries { get; set; }
        int CurrentFileNumber { get; }


        /// <summary>
        /// The callback receives a stream that takes the place of the one passed in.
        /// </summary>
        void AcquireWriter(Stream stream, Func<Stream, long> action, Action<Stream> onReplaceStream);


        void CommitTransaction(ICollection<Operation> operations);

        Entry Dequeue();

        void Reinstate(IEnumerable<Operation> reinstatedOperations);
    }
}
