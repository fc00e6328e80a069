/*
 * Derives per-device velocity from timestamped positions, keyed by device id in static tables
 * shared by the whole process. DeriveVelocity feeds a rolling series for each device and asks it
 * for the velocity over a short window. Extrapolate either uses a supplied velocity or differences
 * the new position against the last one stored for that device. Both return plain double arrays.
 */
using System.Collections.Concurrent;
using System.Collections.Generic;
using NORRARO.Qualalin.API.Server.Utils;
using SharpDX;


namespace NORRARO.Vridge.API.Server.Utils
{
    public class KineticExtrapolator
    {
        private static readonly Dictionary<int, (double timestamp, Vector3 position)> PrevPositionsPerDevice;
        private static readonly Dictionary<int, (double timestamp, Vector3 position)> PrevVelocitiesPerDevice;

        static KineticExtrapolator()
        {
            PrevPositionsPerDevice = new Dictionary<int, (double timestamp, Vector3 position)>();
            PrevVelocitiesPerDevice = new Dictionary<int, (double timestamp, Vector3 position)>();
        }

        private static int debugCounter = 0;

        private const int SeriesSize = 30;
        private const float VelocityWindowSec = 0.1f;
        /// <summary>
        /// GetOrAdd creates each device's series on its first use.
        /// </summary>
        private static readonly ConcurrentDictionary<int, PositionalSeries> SeriesPerDevice = new ConcurrentDictionary<int, PositionalSeries>();

        /// <summary>
        /// Velocity of a device over the last VelocityWindowSec seconds of its positions (timestamp in seconds).
        /// </summary>
        public static double[] DeriveVelocity(int deviceId, Vector3 position, double timestamp)
        {
            var series = SeriesPerDevice.GetOrAdd(deviceId, _ => new PositionalSeries(SeriesSize));
            // Converted to the client message type, which takes a double timestamp and a
            // System.Numerics vector.
            series.Push(new NORRARO.Vridge.API.Client.Messages.v3.TimestampedVector3(timestamp, new System.Numerics.Vector3(position.X, position.Y, position.Z)));
            var velocity = series.DeriveVelocity(VelocityWindowSec);
            return new double[] { velocity.X, velocity.Y, velocity.Z };
        }

        public static KineticData Extrapolate(int deviceId, Vector3 position, double timestamp, double[] velocityArray = null)
        {
            // Calculate velocity
            Vector3 velocity;

            // A supplied 3-element velocity takes priority and skips the position table, so the
            // stored previous position is not refreshed on such calls.
            if (velocityArray != null && velocityArray.Length == 3)
            {
                velocity = new Vector3((float)velocityArray[0], (float)velocityArray[1], (float)velocityArray[2]);
            }
            else if (PrevPositionsPerDevice.ContainsKey(deviceId))
            {
                var prevPositionEntry = PrevPositionsPerDevice[deviceId];
                // Example: a previous entry of (1.00, (0,0,0)) and a new sample of (1.01,
                // (0.02,0,0)) give a deltaTime of 0.01 and a velocity of (2,0,0).
                var deltaTime = timestamp - prevPositionEntry.timestamp;

                // Gaps under 0.001, including equal or earlier timestamps, report zero velocity
                // rather than dividing by a tiny or negative time. The new sample is still stored.
                if (deltaTime < 0.001)
                {
                    // Too fast, apparently
                    velocity = Vector3.Zero;
                }
                else
                {
                    velocity = (position - prevPositionEntry.position) / ((float)deltaTime);
                }

                PrevPositionsPerDevice[deviceId] = (timestamp, position);
            }
            else
            {
                // A device's first sample has nothing to difference against, so it reports zero
                // velocity.
                velocity = Vector3.Zero;
                PrevPositionsPerDevice.Add(deviceId, (timestamp, position));
            }

            if (PrevVelocitiesPerDevice.ContainsKey(deviceId))
            {
                PrevVelocitiesPerDevice[deviceId] = (timestamp, velocity);
            }
            else
            {
                PrevVelocitiesPerDevice.Add(deviceId, (timestamp, velocity));
            }

            debugCounter++;

            // Acceleration is returned as zero.
            return new KineticData(velocity, Vector3.Zero);
        }
    }

    public struct KineticData
    {
        public readonly double[] Velocity;
        public readonly double[] Acceleration;

        public KineticData(Vector3 velocity, Vector3 acceleration)
        {
            // The vector components are copied into new double arrays on construction.
            Velocity = new double[] {velocity.X, velocity.Y, velocity.Z};
            Acceleration = new double[] {acceleration.X, acceleration.Y, acceleration.Z};
        }
    }

    public struct TimestampedVector3
    {
        /// <summary>
        /// Holds a millisecond timestamp as a long with a SharpDX vector, unlike the client message
        /// type of the same name used in DeriveVelocity.
        /// </summary>
        public long TimestampMs;
        public Vector3 Vector;

        public TimestampedVector3(long timestampMs, Vector3 vector)
        {
            TimestampMs = timestampMs;
            Vector = vector;
        }
    }
}
