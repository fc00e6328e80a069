/*
 * Computes the MD5 hash of a file, either on the calling thread or on a new thread that reports
 * through the OnFinished event. Hash returns the bytes directly and lets exceptions reach the
 * caller. HashAsync starts a thread per call. That thread raises OnFinished with either the hash
 * or the exception message, so subscribers must attach before calling HashAsync.
 */
using System;
using System.IO;
using System.Security.Cryptography;
using System.Threading;

namespace NORRARO.WebAPI.Contracts.Helpers
{
    public class MD5Hasher
    {
        public delegate void HashingFinishedHandler(object sender, HashingFinishedEventArgs e);
        public event HashingFinishedHandler OnFinished;

        public MD5Hasher()
        {

        }

        /// <summary>
        /// Reads the whole file as a stream. A missing or locked file throws to the caller.
        /// </summary>
        public byte[] Hash(string path)
        {
            byte[] hash;

            using (MD5 md5 = MD5.Create())
            {
                using (var stream = File.OpenRead(path))
                {
                    hash = md5.ComputeHash(stream);
                }
            }

            return hash;
        }

        /// <summary>
        /// Returns at once. The result arrives only through OnFinished, raised on the new thread,
        /// so handlers must marshal to a UI thread themselves.
        /// </summary>
        public void HashAsync(string path)
        {
            Thread thread = new Thread(() => HashThreaded(path)) { Name = "Hash: " + path };
            thread.Start();
        }

        /// <summary>
        /// Success and failure both end in a single HashingFinished call. The finally block
        /// disposes the hasher on both paths.
        /// </summary>
        void HashThreaded(string path)
        {
            byte[] hash;

            MD5 md5 = MD5.Create();
            try
            {
                using (var stream = File.OpenRead(path))
                {
                    hash = md5.ComputeHash(stream);
                }
                // The handler runs inside the try block. If it throws, the catch raises OnFinished
                // a second time, with that exception's message and a null hash.
                HashingFinished("Hashing done", hash);
                return;
            }
            catch (Exception e)
            {
                // On failure, Hash is null and Message carries the exception text. Handlers tell
                // the two outcomes apart by the null hash.
                HashingFinished(e.Message, null);
                return;
            }
            finally
            {
                md5?.Dispose();
            }
        }

        private void HashingFinished(string statusMessage, byte[] hash)
        {
            // With no subscribers, the result is dropped.
            if (OnFinished == null) return;
            HashingFinishedEventArgs e = new HashingFinishedEventArgs(statusMessage, hash);
            OnFinished(this, e);
        }

        public class HashingFinishedEventArgs : EventArgs
        {
            public string Message { get; private set; }
            public byte[] Hash { get; private set; }

            public HashingFinishedEventArgs(string message, byte[] hash)
            {
                Message = message;
                Hash = hash;
            }
        }
    }
}
