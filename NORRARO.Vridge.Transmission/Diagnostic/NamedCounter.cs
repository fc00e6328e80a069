/*
 * Keeps a named 64-bit count that any thread raises with Hit and reads atomically, printed as name
 * and value.
 */
using System.Threading;

namespace NORRARO.Vridge.Transmission.Diagnostic
{
    /// <summary>
    /// A named running total, hit from any thread.
    /// </summary>
    internal class NamedCounter
    {
        private long value;

        public NamedCounter(string name)
        {
            Name = name;
        }

        public string Name { get; }

        /// <summary>
        /// Interlocked.Read keeps a 64-bit read whole in 32-bit processes.
        /// </summary>
        public long Value => Interlocked.Read(ref value);

        public void Hit()
        {
            Interlocked.Increment(ref value);
        }

        public override string ToString() => $"{Name}: {Value}";
    }
}
