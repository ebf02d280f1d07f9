using System;
using System.IO;
using System.Threading;
using System.Threading.Tasks;

namespace Storage.Server.Controllers.Extensions
{
    /// <summary>
    /// A seekable, read-only copy of an upload stream whose length is known: contents up to a
    /// threshold are kept in memory, larger ones in a temporary file of the given directory
    /// (deleted when the stream is disposed).
    /// </summary>
    public sealed class HybridBufferedStream : Stream
    {
        private const int CopyBufferSize = 81920;

        private readonly Stream _inner;
        private bool _disposed;

        private HybridBufferedStream(Stream inner)
        {
            _inner = inner;
        }

        /// <summary>True when the contents went to a temporary file.</summary>
        public bool IsOnDisk => _inner is FileStream;

        /// <summary>
        /// Reads <paramref name="source"/> to its end and returns the copy, positioned at its start.
        /// </summary>
        /// <param name="source">The stream to buffer (read once, from its current position).</param>
        /// <param name="thresholdBytes">Largest size kept in memory.</param>
        /// <param name="directory">Directory of the temporary file; the system temporary directory when empty.</param>
        public static HybridBufferedStream Create(Stream source, long thresholdBytes, string directory)
        {
            ArgumentNullException.ThrowIfNull(source);

            var memory = new MemoryStream();
            var buffer = new byte[CopyBufferSize];
            Stream target = memory;
            try
            {
                int read;
                while ((read = source.Read(buffer, 0, buffer.Length)) > 0)
                {
                    if (target == memory && memory.Length + read > thresholdBytes)
                    {
                        target = CreateTempFile(directory);
                        memory.Position = 0;
                        memory.CopyTo(target);
                        memory.Dispose();
                    }

                    target.Write(buffer, 0, read);
                }

                target.Flush();
                target.Position = 0;
                return new HybridBufferedStream(target);
            }
            catch
            {
                target.Dispose();
                throw;
            }
        }

        private static FileStream CreateTempFile(string directory)
        {
            var folder = string.IsNullOrWhiteSpace(directory) ? Path.GetTempPath() : directory;
            Directory.CreateDirectory(folder);
            var path = Path.Combine(folder, "upload-" + Guid.NewGuid().ToString("N") + ".tmp");
            return new FileStream(path, FileMode.CreateNew, FileAccess.ReadWrite, FileShare.None, CopyBufferSize,
                FileOptions.DeleteOnClose);
        }

        public override bool CanRead => !_disposed;
        public override bool CanSeek => !_disposed;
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

        public override void SetLength(long value) => throw new NotSupportedException("The buffered upload is read-only");

        public override void Write(byte[] buffer, int offset, int count) =>
            throw new NotSupportedException("The buffered upload is read-only");

        protected override void Dispose(bool disposing)
        {
            if (disposing && !_disposed)
            {
                _disposed = true;
                _inner.Dispose();
            }

            base.Dispose(disposing);
        }
    }
}
