/*
 * A blocking in-memory pipe between a writer and a reader: Write appends to a growable buffer
 * under a mutex, and Read waits until data exists, then takes bytes from the front and shifts the
 * rest down. Close or Dispose clear isWorking, which ends the wait in Read and makes CanRead and
 * CanWrite report false.
 */
using System;
using System.IO;
using System.Threading;

namespace NORRARO.Vridge.Transmission.Utils
{
    class ByteStream : Stream
    {
        private byte[] buffer;
        /// <summary>
        /// writePosition and dataAmount always change together, so both equal the number of unread
        /// bytes at the front of buffer.
        /// </summary>
        private int writePosition;
        private int dataAmount;
        private Mutex mutex;
        private bool isWorking = true;

        public ByteStream()
        {
            mutex = new Mutex();
            buffer = new byte[2048];
        }

        public ByteStream(int size)
        {
            mutex = new Mutex();
            buffer = new byte[size];
        }

        public override void Flush()
        {
        }

        public override long Seek(long offset, SeekOrigin origin)
        {
            return -1;
        }

        public override void SetLength(long value)
        {
            byte[] newBuffer = new byte[(int)value];

            var copyLength = buffer.Length;
            Array.Copy(buffer, newBuffer, copyLength);
            buffer = newBuffer;
        }

        public override int Read(byte[] buffer, int offset, int count)
        {
            // Polls every 1 ms without holding the mutex; after Close, an empty stream makes Read
            // return 0.
            while (isWorking && dataAmount == 0)
                Thread.Sleep(1);

            mutex.WaitOne();

            int received = Math.Min(count, dataAmount);
            Array.Copy(this.buffer, 0, buffer, offset, received);
            ShiftLeft(received);
            mutex.ReleaseMutex();
            return received;
        }

        public override void Write(byte[] buffer, int offset, int count)
        {
            mutex.WaitOne();
            // Doubles the buffer until the data fits, e.g. a 2048-byte buffer holding 2000 bytes
            // grows to 4096 for a 100-byte write.
            while (count + writePosition > this.buffer.Length)
                SetLength(this.buffer.Length * 2);
            Array.Copy(buffer, offset, this.buffer, writePosition, count);
            writePosition += count;
            dataAmount += count;

            mutex.ReleaseMutex();
        }

        public override void Close()
        {
            base.Close();
            isWorking = false;
        }

        protected override void Dispose(bool disposing)
        {
            base.Dispose(disposing);
            isWorking = false;
        }

        public override bool CanRead { get { return isWorking; } }
        public override bool CanSeek { get { return false; } }
        public override bool CanWrite { get { return isWorking; } }

        public override long Length { get { return 0; } }
        public override long Position { get; set; }


        private void ShiftLeft(int amount)
        {

            // Moves the whole buffer tail left by amount, dropping the bytes just read.
            var copyLength  = buffer.Length - amount;
            Array.Copy(buffer, amount, buffer, 0, copyLength);
            writePosition -= amount;
            dataAmount -= amount;
        }

        public long DataAmount { get { return dataAmount; } }
    }

}
