/*
 * A MemoryStream with separate read and write cursors, so one thread can append while another
 * consumes. Every operation runs under one lock, and between calls the base position always sits
 * at writePosition, so Position, Seek and Write all act on the write side while Read alone uses
 * readPosition.
 */
using System.IO;

namespace NORRARO.Vridge.Transmission.Utils
{
    class DualChannelStream : MemoryStream
    {
        private long readPosition;
        private long writePosition;
        private readonly object sync = new object();

        public DualChannelStream(int initialSize) : base(initialSize) { }

        public override void Flush()
        {
            lock (sync)
            {
                base.Flush();
            }
        }

        public override long Length
        {
            get
            {
                lock (sync)
                {
                    return base.Length;
                }
            }
        }

        public override long Position
        {
            get
            {
                lock (sync)
                {
                    return base.Position;
                }
            }
            set
            {
                lock (sync)
                {
                    // Setting Position moves only the write cursor; readPosition is unchanged.
                    writePosition = value;
                    base.Position = value;
                }
            }
        }

        public long ReadPosition
        {
            get
            {
                lock (sync)
                {
                    return readPosition;
                }
            }
        }

        public override int Read(byte[] buffer, int offset, int count)
        {
            lock (sync)
            {
                // Swaps in the read cursor for the base read, saves where it stopped, then
                // restores the write cursor; e.g. with 10 bytes written and readPosition 4, a
                // 100-byte read returns 6 and leaves readPosition at 10.
                base.Position = readPosition;
                var result = base.Read(buffer, offset, count);
                readPosition = base.Position;
                base.Position = writePosition;

                return result;
            }
        }

        public override long Seek(long offset, SeekOrigin origin)
        {
            lock (sync)
            {
                base.Seek(offset, origin);
                writePosition = base.Position;
                return base.Position;
            }
        }

        public override void Write(byte[] buffer, int offset, int count)
        {
            lock (sync)
            {
                base.Position = writePosition;
                base.Write(buffer, offset, count);
                writePosition = base.Position;
            }
        }
    }
}
