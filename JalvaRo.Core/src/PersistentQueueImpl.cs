/*
 * Keeps a queue of byte entries on disk whose in-memory state is rebuilt from an append-only log.
 * _entries lists the committed entries not yet taken, head first, and _entriesPerFile counts live
 * entries per data file, so a file can be deleted once none of its entries remain. Opening claims
 * the folder in a process-wide set and then with a file lock, replays the log, and appends to the
 * highest-numbered data file. Sessions write through AcquireWriter and then CommitTransaction.
 * Dequeue drops an entry from memory at once, but its file count falls only at commit, and
 * Reinstate puts it back when its session is not flushed.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace JalvaRo
{
    /// <summary>
    /// The folder of a PersistentQueue: a lock file held while the queue is open, data files
    /// "data.N" holding the items' bytes, and a transaction log. Each transaction is the
    /// StartTransaction marker, the count of its operations, the operations (type, file number,
    /// start, length) and the EndTransaction marker. Opening replays the log.
    /// </summary>
    internal class PersistentQueueImpl : IPersistentQueueImpl
    {
        private const string LockFileName = "lock";
        private const string TransactionLogName = "transaction.log";
        private const string DataFilePrefix = "data.";

        /// <summary>
        /// Folders held by this process: a second open is refused before it touches the lock
        /// file, whose closing would drop the lock taken by the first.
        /// </summary>
        private static readonly HashSet<string> HeldFolders = new HashSet<string>();

        /// <summary>
        /// Guards the entry list, per-file counts, current writer and log across AcquireWriter,
        /// CommitTransaction, Dequeue, Reinstate, Dispose and the count property.
        /// </summary>
        private readonly object _sync = new object();
        private readonly string _path;
        private readonly LinkedList<Entry> _entries = new LinkedList<Entry>();
        /// <summary>
        /// A data file whose count falls to zero is deleted, unless it is the current file.
        /// </summary>
        private readonly Dictionary<int, int> _entriesPerFile = new Dictionary<int, int>();
        private FileStream _lockFile;
        private FileStream _transactionLog;
        private bool _disposed;

        /// <summary>
        /// When true, Dispose replaces the log with a single transaction of the live entries, so
        /// the next open replays one transaction instead of the whole history.
        /// </summary>
        public bool TrimTransactionLogOnDispose { get; set; } = true;

        public bool ParanoidFlushing { get; set; }

        /// <summary>
        /// When true, a log whose tail is cut off or malformed is cut back to its last whole
        /// transaction instead of failing the open.
        /// </summary>
        public bool AllowTruncatedEntries { get; set; } = true;

        public int CurrentFileNumber { get; private set; }

        public int MaxFileSize { get; }

        /// <summary>
        /// Append stream of the data file numbered CurrentFileNumber; sessions write to it only
        /// through AcquireWriter, which may swap it for a new file.
        /// </summary>
        internal Stream CurrentWriter { get; private set; }

        public int EstimatedCountOfItemsInQueue
        {
            get
            {
                lock (_sync)
                {
                    return _entries.Count;
                }
            }
        }

        public PersistentQueueImpl(string path, int maxFileSize, bool paranoidFlushing)
        {
            // The full path is the key in HeldFolders, so a relative and an absolute spelling of
            // one folder count as the same folder.
            _path = Path.GetFullPath(path);
            MaxFileSize = maxFileSize;
            ParanoidFlushing = paranoidFlushing;

            // This runs outside the try, so a refused second open throws without calling Close and
            // leaves the first queue's claim and lock file in place.
            lock (HeldFolders)
            {
                if (!HeldFolders.Add(_path))
                {
                    throw new InvalidOperationException($"The queue folder \"{_path}\" is already open.");
                }
            }
            // On any failure after the claim, Close disposes whatever was opened and frees the
            // path before the exception is rethrown.
            try
            {
                Directory.CreateDirectory(_path);
                LockFolder();
                ReplayTransactionLog();
                // The current file is the highest N among files named data.N. A suffix that is not
                // a number counts as 0, and a folder with no data files starts at 0; with data.0
                // and data.3 present, writing continues in data.3.
                CurrentFileNumber = Directory.GetFiles(_path, DataFilePrefix + "*")
                    .Select(file => int.TryParse(Path.GetFileName(file).Substring(DataFilePrefix.Length), out int number) ? number : 0)
                    .DefaultIfEmpty(0)
                    .Max();
                // Range(0, n) yields 0 to n-1, so with current file 3 the files 0, 1 and 2 are
                // checked and deleted when none of their entries are left.
                foreach (int fileNumber in Enumerable.Range(0, CurrentFileNumber))
                {
                    DeleteDataFileIfUnused(fileNumber);
                }
                // The writer is placed at the end of the file, so new entries start after any
                // bytes already in it.
                CurrentWriter = OpenWriter(CurrentFileNumber);
            }
            catch
            {
                Close();
                throw;
            }
        }

        private void LockFolder()
        {
            try
            {
                // Any IOException from opening or locking becomes InvalidOperationException, the
                // same type a second open within this process gets.
                _lockFile = new FileStream(Path.Combine(_path, LockFileName), FileMode.OpenOrCreate, FileAccess.ReadWrite, FileShare.None);
                // FileShare.None keeps other processes out on Windows; the lock does under Mono.
                _lockFile.Lock(0, 1);
            }
            catch (IOException e)
            {
                throw new InvalidOperationException($"The queue folder \"{_path}\" is held by another process.", e);
            }
        }

        private void ReplayTransactionLog()
        {
            // The log is opened without sharing and read from its start.
            _transactionLog = new FileStream(Path.Combine(_path, TransactionLogName), FileMode.OpenOrCreate, FileAccess.ReadWrite, FileShare.None);
            var reader = new BinaryReader(_transactionLog);
            // Length up to the end of the last whole transaction read; a bad tail is cut back to
            // this.
            long committedLength = 0;
            try
            {
                while (_transactionLog.Position < _transactionLog.Length)
                {
                    // Each record is an int start marker, an int operation count, 17 bytes per
                    // operation (a byte type, an int file number, a long start and an int length)
                    // and an int end marker. A record with 2 operations takes 4 + 4 + 34 + 4 = 46
                    // bytes.
                    if (reader.ReadInt32() != (int)Marker.StartTransaction)
                    {
                        throw new InvalidDataException("Transaction log: missing start of transaction.");
                    }
                    var operations = new List<Operation>();
                    for (int count = reader.ReadInt32(); count > 0; count--)
                    {
                        operations.Add(new Operation((OperationType)reader.ReadByte(), reader.ReadInt32(), reader.ReadInt64(), reader.ReadInt32()));
                    }
                    if (reader.ReadInt32() != (int)Marker.EndTransaction)
                    {
                        throw new InvalidDataException("Transaction log: missing end of transaction.");
                    }
                    // Operations are applied only after the end marker is read, so a transaction
                    // that is cut off changes nothing in memory.
                    foreach (var operation in operations)
                    {
                        Apply(operation);
                    }
                    committedLength = _transactionLog.Position;
                }
            }
            catch (Exception e) when (e is EndOfStreamException || e is InvalidDataException)
            {
                // Replay stops at the first bad record. With truncation allowed, the log is cut to
                // the last good transaction, which also drops any whole transactions after the bad
                // one, and opening continues with what was replayed.
                if (!AllowTruncatedEntries)
                {
                    throw new InvalidDataException("Transaction log is truncated.", e);
                }
                Logger.Warn("Skipping a truncated transaction of the queue at " + _path);
                _transactionLog.SetLength(committedLength);
            }
            // New transactions are appended after the part that was kept.
            _transactionLog.Seek(0, SeekOrigin.End);
        }

        /// <summary>
        /// Applies a replayed operation: an enqueue adds its entry at the end, a dequeue removes it.
        /// </summary>
        private void Apply(Operation operation)
        {
            if (operation.Type == OperationType.Enqueue)
            {
                _entries.AddLast(new Entry(operation.FileNumber, operation.Start, operation.Length));
                CountEntry(operation.FileNumber, 1);
            }
            else if (operation.Type == OperationType.Dequeue)
            {
                // A dequeue looks from the head for the entry with the same file, start and
                // length. A dequeue with no match is ignored and leaves the counts unchanged.
                var node = _entries.First;
                while (node != null && !IsEntryOf(node.Value, operation))
                {
                    node = node.Next;
                }
                if (node != null)
                {
                    _entries.Remove(node);
                    CountEntry(operation.FileNumber, -1);
                }
            }
        }

        private static bool IsEntryOf(Entry entry, Operation operation)
        {
            return entry.FileNumber == operation.FileNumber && entry.Start == operation.Start && entry.Length == operation.Length;
        }

        private void CountEntry(int fileNumber, int change)
        {
            // A file number not yet in the map reads as 0, so its first change creates the key.
            _entriesPerFile.TryGetValue(fileNumber, out int count);
            _entriesPerFile[fileNumber] = count + change;
        }

        private string DataFilePath(int fileNumber)
        {
            return Path.Combine(_path, DataFilePrefix + fileNumber);
        }

        private FileStream OpenWriter(int fileNumber)
        {
            // FileShare.Read lets Dequeue open the same file for reading while this writer stays
            // open.
            var writer = new FileStream(DataFilePath(fileNumber), FileMode.OpenOrCreate, FileAccess.Write, FileShare.Read);
            writer.Seek(0, SeekOrigin.End);
            return writer;
        }

        private void DeleteDataFileIfUnused(int fileNumber)
        {
            _entriesPerFile.TryGetValue(fileNumber, out int count);
            // The current file is kept even with no entries, because it is still being written.
            if (count <= 0 && fileNumber != CurrentFileNumber)
            {
                _entriesPerFile.Remove(fileNumber);
                File.Delete(DataFilePath(fileNumber));
            }
        }

        /// <summary>
        /// Runs the write on the current data file, handing the session that file's stream when it
        /// holds another; a data file grown past MaxFileSize is followed by a new one.
        /// </summary>
        public void AcquireWriter(Stream stream, Func<Stream, long> action, Action<Stream> onReplaceStream)
        {
            lock (_sync)
            {
                // The session's stream may be one that a roll-over has since replaced, so the
                // session is handed the current writer before the write.
                if (stream != CurrentWriter)
                {
                    onReplaceStream(CurrentWriter);
                }
                // The action returns the position after its write. If that reaches MaxFileSize,
                // the file is closed and the next number is opened: with MaxFileSize 1024, a write
                // ending at 1030 stays in data.0 and later writes go to data.1.
                long position = action(CurrentWriter);
                if (position >= MaxFileSize)
                {
                    CurrentWriter.Dispose();
                    CurrentFileNumber++;
                    CurrentWriter = OpenWriter(CurrentFileNumber);
                    onReplaceStream(CurrentWriter);
                }
            }
        }

        /// <summary>
        /// Logs the operations as one transaction, then makes the enqueued entries available and
        /// drops the dequeued ones.
        /// </summary>
        public void CommitTransaction(ICollection<Operation> operations)
        {
            // An empty list writes nothing, so a session that did no work leaves the log
            // unchanged.
            if (operations.Count == 0)
            {
                return;
            }
            lock (_sync)
            {
                // The log is written before memory changes, so a later replay rebuilds the same
                // state that is set up here.
                WriteTransaction(_transactionLog, operations);
                if (ParanoidFlushing)
                {
                    // Flush(true) also asks the operating system to write its buffers to disk, not
                    // only the stream's own buffer.
                    _transactionLog.Flush(true);
                }
                foreach (var operation in operations)
                {
                    if (operation.Type == OperationType.Enqueue)
                    {
                        Apply(operation);
                    }
                    else if (operation.Type == OperationType.Dequeue)
                    {
                        // Dequeued entries already left the list in Dequeue, so the commit only
                        // lowers the file's count and may delete the file.
                        CountEntry(operation.FileNumber, -1);
                        DeleteDataFileIfUnused(operation.FileNumber);
                    }
                }
            }
        }

        private static void WriteTransaction(Stream log, ICollection<Operation> operations)
        {
            // The whole transaction is built in memory and handed to the log in a single write.
            var buffer = new MemoryStream();
            var writer = new BinaryWriter(buffer);
            writer.Write((int)Marker.StartTransaction);
            writer.Write(operations.Count);
            foreach (var operation in operations)
            {
                writer.Write((byte)operation.Type);
                writer.Write(operation.FileNumber);
                writer.Write(operation.Start);
                writer.Write(operation.Length);
            }
            writer.Write((int)Marker.EndTransaction);
            buffer.WriteTo(log);
            log.Flush();
        }

        /// <summary>
        /// Takes the first committed entry out of the queue, with its bytes; null when none is left.
        /// </summary>
        public Entry Dequeue()
        {
            lock (_sync)
            {
                var entry = _entries.First?.Value;
                if (entry == null)
                {
                    return null;
                }
                // Flushing the writer first makes bytes just written to the current file visible
                // to the separate read stream.
                CurrentWriter.Flush();
                using (var reader = new FileStream(DataFilePath(entry.FileNumber), FileMode.Open, FileAccess.Read, FileShare.ReadWrite))
                {
                    reader.Seek(entry.Start, SeekOrigin.Begin);
                    entry.Data = new byte[entry.Length];
                    int read = 0;
                    // Read may return fewer bytes than asked for, so it loops; a zero read means
                    // the file ends before the entry does.
                    while (read < entry.Length)
                    {
                        int count = reader.Read(entry.Data, read, entry.Length - read);
                        if (count == 0)
                        {
                            throw new InvalidOperationException($"Data file {entry.FileNumber} of the queue is shorter than its entries.");
                        }
                        read += count;
                    }
                }
                // The entry leaves the list only after its bytes are read, so a failed read keeps
                // it at the head.
                _entries.RemoveFirst();
                return entry;
            }
        }

        /// <summary>
        /// Puts the dequeued entries of an unflushed session back at the head, in their order.
        /// </summary>
        public void Reinstate(IEnumerable<Operation> reinstatedOperations)
        {
            lock (_sync)
            {
                // Reversing before each AddFirst keeps the original order: A and B, dequeued in
                // that order, are added back as B and then A, which leaves A, B at the head.
                // Enqueue operations are skipped, and file counts are unchanged because they fall
                // only at commit.
                foreach (var operation in reinstatedOperations.Where(operation => operation.Type == OperationType.Dequeue).Reverse())
                {
                    _entries.AddFirst(new Entry(operation.FileNumber, operation.Start, operation.Length));
                }
            }
        }

        public void Dispose()
        {
            lock (_sync)
            {
                if (_disposed)
                {
                    return;
                }
                _disposed = true;
                // From DiskStorage's finalizer the streams may be closed already.
                if (TrimTransactionLogOnDispose && _transactionLog.CanWrite)
                {
                    TrimTransactionLog();
                }
                Close();
            }
        }

        /// <summary>
        /// Rewrites the log as one transaction that enqueues the live entries.
        /// </summary>
        private void TrimTransactionLog()
        {
            // The log is emptied before the live entries are written, so the next open replays one
            // transaction; with no live entries the log is left empty.
            _transactionLog.SetLength(0);
            var live = _entries.Select(entry => new Operation(OperationType.Enqueue, entry.FileNumber, entry.Start, entry.Length)).ToList();
            if (live.Count > 0)
            {
                WriteTransaction(_transactionLog, live);
            }
        }

        /// <summary>
        /// Each stream may be null when the constructor failed early. Removing the path from
        /// HeldFolders lets this process open the folder again.
        /// </summary>
        private void Close()
        {
            CurrentWriter?.Dispose();
            _transactionLog?.Dispose();
            _lockFile?.Dispose();
            lock (HeldFolders)
            {
                HeldFolders.Remove(_path);
            }
        }
    }
}
