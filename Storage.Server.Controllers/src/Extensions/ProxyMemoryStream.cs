using System;
using System.IO;
using System.Threading;
using System.Threading.Tasks;

namespace Storage.Server.Controllers.Extensions
{
    /// <summary>
    /// A read-only, seekable view of a file stream for download answers with range processing.
    /// A seekable source is read in place; any other source is first copied into a
    /// <see cref="MixedMemoryStream"/> (memory, or a temporary file for large contents) and closed.
    /// Disposing the proxy disposes what it reads from.
    /// </summary>
    public sealed class ProxyMemoryStream : Stream
    {
        private readonly Stream _inner;

        public ProxyMemoryStream(Stream source)
        {
            ArgumentNullException.ThrowIfNull(source);
            if (source.CanSeek)
            {
                _inner = source;
                return;
            }

            var buffer = new MixedMemoryStream();
            using (source)
            {
                source.CopyTo(buffer);
            }

            buffer.Position = 0;
            _inner = buffer;
        }

        public override bool CanRead => _inner.CanRead;
        public override bool CanSeek => _inner.CanSeek;
        public override bool CanWrite => false;
        public override long Length => _inner.Length;

        public override long Position
        {
            get => _inner.Position;
            set => _inner.Position = value;
        }

        public override void Flush()
        {
        }

        public override int Read(byte[] buffer, int offset, int count) => _inner.Read(buffer, offset, count);

        public override Task<int> ReadAsync(byte[] buffer, int offset, int count, CancellationToken cancellationToken) =>
            _inner.ReadAsync(buffer, offset, count, cancellationToken);

        public override ValueTask<int> ReadAsync(Memory<byte> buffer, CancellationToken cancellationToken = default) =>
            _inner.ReadAsync(buffer, cancellationToken);

        public override long Seek(long offset, SeekOrigin origin) => _inner.Seek(offset, origin);

        public override void SetLength(long value) => throw new NotSupportedException("The stream is read-only");

        public override void Write(byte[] buffer, int offset, int count) => throw new NotSupportedException("The stream is read-only");

        protected override void Dispose(bool disposing)
        {
            if (disposing)
            {
                _inner.Dispose();
            }

            base.Dispose(disposing);
        }
    }
}
