using System.Diagnostics;

namespace NORRARO.Vridge.Transmission.Diagnostic
{
    /// <summary>
    /// Counts hits per second: the rate shown is the number of hits in the last whole second
    /// measured by a stopwatch, while TotalHits keeps the session total.
    /// </summary>
    internal class StopwatchCounter
    {
        private readonly object sync = new object();
        private readonly Stopwatch stopwatch = Stopwatch.StartNew();
        private long currentSecond;
        private long hitsInCurrentSecond;
        private long hitsInLastSecond;
        private long totalHits;

        public StopwatchCounter(string name)
        {
            Name = name;
        }

        public string Name { get; }

        public long TotalHits
        {
            get { lock (sync) return totalHits; }
        }

        /// <summary>Hits counted in the last complete second.</summary>
        private long PerSecond
        {
            get
            {
                lock (sync)
                {
                    Roll();
                    return hitsInLastSecond;
                }
            }
        }

        public void Hit()
        {
            lock (sync)
            {
                Roll();
                hitsInCurrentSecond++;
                totalHits++;
            }
        }

        private void Roll()
        {
            var second = stopwatch.ElapsedMilliseconds / 1000;
            if (second == currentSecond)
                return;

            // A gap of more than one second means the last whole second had no hits.
            hitsInLastSecond = second == currentSecond + 1 ? hitsInCurrentSecond : 0;
            hitsInCurrentSecond = 0;
            currentSecond = second;
        }

        public override string ToString() => $"{Name}: {PerSecond}/s (total {TotalHits})";
    }
}
