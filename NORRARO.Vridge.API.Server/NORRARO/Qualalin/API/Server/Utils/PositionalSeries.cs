/*
 * Keeps a bounded, lock-guarded history of timestamped 3D samples and estimates velocity from it.
 * Push appends under the write lock and drops the oldest entry once the count passes the size
 * given to the constructor. DeriveVelocity reads under the read lock and walks back from the
 * newest sample to the oldest one still inside the time window. It then divides their difference
 * by the window length. This backward walk assumes samples are pushed in timestamp order.
 */
using System.Collections.Generic;
using System.Linq;
using System.Numerics;
using System.Threading;
using SharpDX;
using NORRARO.Vridge.API.Client.Messages.v3;
using Vector3 = SharpDX.Vector3;

namespace NORRARO.Qualalin.API.Server.Utils; 

public class PositionalSeries
{
    private const int MinSamplesToCalculateVelocity = 3;

    private readonly int maxSize;
    private readonly List<TimestampedVector3> series;
    private readonly ReaderWriterLockSlim synchronizer;

    public PositionalSeries(int size)
    {
        series = new List<TimestampedVector3>(size);
        synchronizer = new ReaderWriterLockSlim();

        maxSize = size;
    }

    public void Push(TimestampedVector3 sample)
    {
        synchronizer.EnterWriteLock();

        series.Add(sample);

        if (series.Count > maxSize)
        {
            // Removing index 0 keeps the list at most maxSize long, with the oldest sample first.
            series.RemoveAt(0);
        }

        synchronizer.ExitWriteLock();
    }

    public Vector3 DeriveVelocity(float averagingWindowLength)
    {
        synchronizer.EnterReadLock();

        if (series.Count <= 1)
        {
            // Each early return releases the read lock itself; otherwise the next Push would
            // block.
            synchronizer.ExitReadLock();
            return Vector3.Zero;
        }

        var latest = series.Last();
        var oldestPossibleSample = latest.Timestamp - averagingWindowLength;
        var deltaTarget = latest.Timestamp - oldestPossibleSample;

        var latestIndex = series.Count - 1;
        var firstWindowedIndex = series.Count - 1;

        for (var i = series.Count - 1; i >= 0; i--)
        {
            if (series[i].Timestamp < oldestPossibleSample)
            {
                break;
            }

            firstWindowedIndex = i;
        }

        // At least four windowed samples are needed: indices 6 to 9 give 3 and pass, while 7 to 9
        // give 2 and yield zero.
        if (latestIndex - firstWindowedIndex < MinSamplesToCalculateVelocity)
        {
            synchronizer.ExitReadLock();
            return Vector3.Zero;
        }

        var rawTranslation = series[latestIndex].Vector - series[firstWindowedIndex].Vector;

        synchronizer.ExitReadLock();

        // The divisor is deltaTarget, which equals averagingWindowLength; a window of 0.1 and an X
        // translation of 0.05 gives 0.5.
        return new Vector3(
            (float)(rawTranslation.X / deltaTarget),
            (float)(rawTranslation.Y / deltaTarget),
            (float)(rawTranslation.Z / deltaTarget));
    }
}
