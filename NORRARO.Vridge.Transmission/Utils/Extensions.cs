/*
 * Extension helpers for streams, MediaFoundation samples and buffers, and blocking collections.
 */
using System;
using System.Collections.Concurrent;
using System.IO;
using System.IO.Pipes;
using MediaFoundation;
using MediaFoundation.Misc;

namespace NORRARO.Vridge.Transmission.Utils
{
    static class Extensions
    {

        /// <summary>
        /// Keeps reading until bytesToRead bytes have arrived or the stream stops reporting
        /// CanRead, advancing offset by each partial read; a stream that ends first throws.
        /// </summary>
        public static void BlockingRead(this Stream stream, byte[] buffer, int offset, int bytesToRead)
        {
            while (bytesToRead > 0 && stream.CanRead)
            {
                var read = stream.Read(buffer, offset, bytesToRead);
                if (read == 0)
                    throw new EndOfStreamException();
                offset += read;
                bytesToRead -= read;
            }
        }

        public static void BlockingRead(this NamedPipeServerStream stream, byte[] buffer, int offset, int bytesToRead)
        {
            while (bytesToRead > 0 && stream.CanRead)
            {
                // Checked before each read, so a dropped client throws instead of being read from.
                if (!stream.IsConnected)
                    throw new InvalidOperationException("Pipe client disconnected.");

                var read = stream.Read(buffer, offset, bytesToRead);
                if (read == 0) // Mono: a dropped client reads 0 but IsConnected stays true
                    throw new InvalidOperationException("Pipe client disconnected.");
                offset += read;
                bytesToRead -= read;
            }
        }

        /// <summary>
        /// Releases every reference to the sample, and with killBuffer also to its first buffer, by
        /// releasing until the count reaches zero.
        /// </summary>
        public static void Delete(this IMFSample sample, bool killBuffer = false)
        {
            sample.GetBufferByIndex(0, out IMFMediaBuffer buf);
            if (killBuffer)
                while (COMBase.SafeRelease(buf) > 0) ;
            while (COMBase.SafeRelease(sample) > 0);
        }

        /// <summary>
        /// Discards the max and current lengths; the buffer stays locked until the caller unlocks
        /// it.
        /// </summary>
        public static IntPtr LockPointerOnly(this IMFMediaBuffer buf)
        {
            buf.Lock(out IntPtr bufPtr, out _, out _);
            return bufPtr;
        }

        public static void Clear<T>(this BlockingCollection<T> blockingCollection, int amountToLeave = 0)
        {
            if (blockingCollection == null)
            {
                throw new ArgumentNullException("blockingCollection");
            }
            // Takes items until no more than amountToLeave remain; e.g. 10 items with
            // amountToLeave 3 leaves 3.
            while (blockingCollection.Count > amountToLeave)
                blockingCollection.TryTake(out T item);
        }
    }
}
