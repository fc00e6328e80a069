/*
 * Times texture processing by storing a millisecond timestamp when a texture index starts and
 * matching it when that index ends, keeping a running total and count for the average. The marking
 * methods are compiled away unless BENCHMARKS is defined, and then the average stays 0.
 */
using System.Collections.Generic;
using System.Diagnostics;

namespace NORRARO.Vridge.Transmission.Utils.Benchmarking
{
    class TextureBenchmarkController
    {
        Stopwatch sw;

        static TextureBenchmarkController instance;

        /// <summary>
        /// Created lazily on first access.
        /// </summary>
        public static TextureBenchmarkController Instance => instance ?? (instance = new TextureBenchmarkController());

        int totalTextures = 0;
        long totalTimeMs = 0;

        
        /// <summary>
        /// Pending start timestamps keyed by texture index, removed once the matching end arrives.
        /// </summary>
        Dictionary<int, long> textureStartMarks = new Dictionary<int, long>();

        TextureBenchmarkController()
        {
            sw = Stopwatch.StartNew();
        }

        [Conditional("BENCHMARKS")]
        public void MarkTextureStartTime(int textureIndex)
        {
            // A repeated start for an index that is still pending keeps the earlier mark.
            if (textureStartMarks.ContainsKey(textureIndex))
            {
                return;
            }
            textureStartMarks.Add(textureIndex, sw.ElapsedMilliseconds);
        }

        [Conditional("BENCHMARKS")]
        public void MarkTextureEndTime(int textureIndex)
        {
            long endMsTimestamp = sw.ElapsedMilliseconds;
            // An end with no pending start is ignored.
            if (textureStartMarks.ContainsKey(textureIndex))
            {
                long startMsTimestamp = textureStartMarks[textureIndex];
                long delta = endMsTimestamp - startMsTimestamp;
                textureStartMarks.Remove(textureIndex);

                totalTimeMs += delta;
                totalTextures++;
            }
        }

        [Conditional("BENCHMARKS")]
        public void Reset()
        {
            textureStartMarks.Clear();
            totalTextures = 0;
            totalTimeMs = 0;
        }

        /// <summary>
        /// With two textures timed at 30 and 50 ms the average is 40; with none it returns 0
        /// instead of dividing by zero.
        /// </summary>
        public double AverageTextureProcessTime => totalTextures == 0 ? 0 : (double)totalTimeMs / (double)totalTextures;
    }
}
