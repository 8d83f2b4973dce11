/*
 * Adapts an ICommunication, which hands over whole byte arrays per Read and takes whole arrays per
 * Send, to the Stream that WebSocket.CreateFromStream needs. Reads drain the current array before
 * fetching another, and writes pass a copy of the bytes straight to Send.
 */
using System;
using System.IO;
using System.Threading;
using System.Threading.Tasks;
using Shared.Base.Stream.Interfaces;

namespace Shared.Websocket.Server
{
    /// <summary>
    /// A Stream over an ICommunication, starting with bytes already read past the HTTP header.
    /// The async calls complete synchronously on the caller's thread: the websocket is read by one
    /// dedicated thread, and sends take their own lock.
    /// </summary>
    internal class CommunicationStream : Stream
    {
        private readonly ICommunication _communication;
        /// <summary>
        /// The array being handed out, which starts as the bytes given to the constructor, and how
        /// many of its bytes are already copied out.
        /// </summary>
        private byte[] _pending;
        private int _pendingOffset;

        public CommunicationStream(ICommunication communication, byte[] pending)
        {
            _communication = communication;
            _pending = pending;
        }

        public override bool CanRead => true;
        public override bool CanSeek => false;
        public override bool CanWrite => true;
        public override long Length => throw new NotSupportedException();
        public override long Position { get => throw new NotSupportedException(); set => throw new NotSupportedException(); }

        public override int Read(byte[] buffer, int offset, int count)
        {
            return Read(buffer.AsSpan(offset, count));
        }

        public override int Read(Span<byte> buffer)
        {
            // A new array is fetched only once the current one is used up, so a null or empty
            // leftover goes straight to the communication. Example: a 10-byte array read into a
            // 4-byte buffer yields 4, 4, then 2 before the next fetch.
            if (_pending == null || _pendingOffset >= _pending.Length)
            {
                _pending = _communication.Read();
                _pendingOffset = 0;
            }
            // An empty array from the communication gives 0 here, which Stream readers take as the
            // end of the stream.
            var count = Math.Min(buffer.Length, _pending.Length - _pendingOffset);
            _pending.AsSpan(_pendingOffset, count).CopyTo(buffer);
            _pendingOffset += count;
            return count;
        }

        public override ValueTask<int> ReadAsync(Memory<byte> buffer, CancellationToken cancellationToken = default)
        {
            return new ValueTask<int>(Read(buffer.Span));
        }

        public override void Write(byte[] buffer, int offset, int count)
        {
            _communication.Send(buffer.AsSpan(offset, count).ToArray());
        }

        public override ValueTask WriteAsync(ReadOnlyMemory<byte> buffer, CancellationToken cancellationToken = default)
        {
            _communication.Send(buffer.ToArray());
            return ValueTask.CompletedTask;
        }

        public override void Flush()
        {
        }

        public override long Seek(long offset, SeekOrigin origin) => throw new NotSupportedException();

        public override void SetLength(long value) => throw new NotSupportedException();

        protected override void Dispose(bool disposing)
        {
            if (disposing)
            {
                _communication.Dispose();
            }
            base.Dispose(disposing);
        }
    }
}
