/*
 * Session contract for enqueuing and dequeuing raw byte arrays and flushing; it is disposable.
 */
using JalvaRo.Model;
using System;

namespace JalvaRo
{
    internal interface IPersistentQueueSession : IDisposable
    {
        void Enqueue(byte[] data);

        byte[] Dequeue();

        void Flush();
    }
}
