using System;
using System.IO;
using System.Threading;
using System.Threading.Tasks;

namespace EvmeRen.Services.Speedrun
{
    /// <summary>
    /// Wrapper di uno stream forward-only (es. AnonymousPipeServerStream, stdin di ffmpeg) che
    /// espone una `Position` monotona cosi` un MP4 scritto su un pipe riporta una duration
    /// corretta nel moov atom. `CanSeek=true`, `Seek` non realmente posizionale (aggiorna solo
    /// il contatore interno), `Length = Position`.
    /// </summary>
    internal sealed class SeekablePipeStream : Stream
    {
        private readonly Stream _inner;
        private long _position;

        public SeekablePipeStream(Stream inner) => _inner = inner ?? throw new ArgumentNullException(nameof(inner));

        public override bool CanRead => false;
        public override bool CanWrite => true;
        /// <summary>
        /// Reports seekable so a muxer accepts the pipe, but a seek never moves any data.
        /// </summary>
        public override bool CanSeek => true;
        /// <summary>
        /// Length follows Position, not the bytes written. After writing 1000 bytes and seeking to
        /// 0, Length is 0.
        /// </summary>
        public override long Length => _position;
        public override long Position
        {
            get => _position;
            set => _position = value < 0 ? 0 : value;
        }

        public override long Seek(long offset, SeekOrigin origin)
        {
            // End counts from the current position, because the counter is treated as the end.
            long target = origin switch
            {
                SeekOrigin.Begin => offset,
                SeekOrigin.Current => _position + offset,
                SeekOrigin.End => _position + offset,
                _ => _position
            };
            // Negative targets clamp to 0, so Seek(-10, Begin) gives 0.
            _position = target < 0 ? 0 : target;
            return _position;
        }

        public override void SetLength(long value)
        {
            // No-op: il pipe è uno stream piano, ma il muxer può provare a settare la length.
        }

        public override void Write(byte[] buffer, int offset, int count)
        {
            // Bytes always go to the pipe in write order. The counter advances only after a
            // successful write, so a throwing write leaves Position unchanged.
            _inner.Write(buffer, offset, count);
            _position += count;
        }

        public override async Task WriteAsync(byte[] buffer, int offset, int count, CancellationToken cancellationToken)
        {
            await _inner.WriteAsync(buffer.AsMemory(offset, count), cancellationToken).ConfigureAwait(false);
            _position += count;
        }

        public override void Flush()
        {
            // Flush failures, such as a closed pipe, are swallowed.
            try { _inner.Flush(); } catch { }
        }

        public override Task FlushAsync(CancellationToken cancellationToken)
        {
            try { return _inner.FlushAsync(cancellationToken); } catch { return Task.CompletedTask; }
        }

        public override int Read(byte[] buffer, int offset, int count) => throw new NotSupportedException();

        protected override void Dispose(bool disposing)
        {
            if (disposing)
            {
                // The wrapped stream is only flushed here, and the caller disposes it.
                try { _inner.Flush(); } catch { }
                // `_inner` non viene disposto qui.
            }
            base.Dispose(disposing);
        }
    }
}
