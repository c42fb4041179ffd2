namespace JalvaRo
{
    /// <summary>
    /// One change of a transaction: the entry enqueued or dequeued, by its place in a data file.
    /// </summary>
    internal class Operation
    {
        public OperationType Type { get; }

        public int FileNumber { get; }

        public long Start { get; }

        public int Length { get; }

        public Operation(OperationType type, int fileNumber, long start, int length)
        {
            Type = type;
            FileNumber = fileNumber;
            Start = start;
            Length = length;
        }
    }

    /// <summary>
    /// A committed item of the queue: where its bytes stand, and the bytes once it is dequeued.
    /// </summary>
    internal class Entry
    {
        public int FileNumber { get; }

        public long Start { get; }

        public int Length { get; }

        public byte[] Data { get; set; }

        public Entry(int fileNumber, long start, int length)
        {
            FileNumber = fileNumber;
            Start = start;
            Length = length;
        }
    }
}
