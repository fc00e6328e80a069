using System;
using SharpDX;

namespace NORRARO.Vridge.Transmission.Utils
{
    /// <summary>
    /// Rotation helpers of the arm model and pose offsets; the same math stands as private helpers
    /// in the API server's DofRemapper. Angles are in degrees.
    /// </summary>
    internal static class Math3D
    {
        public static float Clamp(float value, float min, float max)
        {
            if (value < min)
                value = min;
            else if (value > max)
                value = max;
            return value;
        }

        /// <summary>Rotates point by rotation (q * p * q^-1).</summary>
        public static Vector3 QuatMulVector(Quaternion rotation, Vector3 point)
        {
            float x = rotation.X * 2F;
            float y = rotation.Y * 2F;
            float z = rotation.Z * 2F;
            float xx = rotation.X * x;
            float yy = rotation.Y * y;
            float zz = rotation.Z * z;
            float xy = rotation.X * y;
            float xz = rotation.X * z;
            float yz = rotation.Y * z;
            float wx = rotation.W * x;
            float wy = rotation.W * y;
            float wz = rotation.W * z;

            Vector3 result;
            result.X = (float)((1.0 - ((double)yy + zz)) * point.X + ((double)xy - wz) * point.Y + ((double)xz + wy) * point.Z);
            result.Y = (float)(((double)xy + wz) * point.X + (1.0 - ((double)xx + zz)) * point.Y + ((double)yz - wx) * point.Z);
            result.Z = (float)(((double)xz - wy) * point.X + ((double)yz + wx) * point.Y + (1.0 - ((double)xx + yy)) * point.Z);
            return result;
        }

        /// <summary>Angle between two directions, 0..180.</summary>
        public static float VecAngle(Vector3 from, Vector3 to)
        {
            from.Normalize();
            to.Normalize();
            return (float)(Math.Acos(Clamp(Vector3.Dot(from, to), -1f, 1f)) * 57.29578f);
        }

        /// <summary>Shortest rotation turning startVector onto endVector.</summary>
        public static Quaternion FromDirectionalVectors(Vector3 startVector, Vector3 endVector)
        {
            startVector.Normalize();
            endVector.Normalize();

            Quaternion q;
            float d = Vector3.Dot(startVector, endVector);
            if (d >= 1f)
                return Quaternion.Identity;
            if (d < -0.999999f)
            {
                // Opposite directions: half a turn about any axis perpendicular to startVector.
                Vector3 axis = Vector3.Cross(Vector3.UnitX, startVector);
                if (axis.LengthSquared() < 0.0001)
                    axis = Vector3.Cross(Vector3.UnitY, startVector);
                axis.Normalize();
                return Quaternion.RotationAxis(axis, (float)Math.PI);
            }

            double s = Math.Sqrt((1 + d) * 2);
            double invs = 1 / s;
            Vector3 c = Vector3.Cross(startVector, endVector);
            q.X = (float)(c.X * invs);
            q.Y = (float)(c.Y * invs);
            q.Z = (float)(c.Z * invs);
            q.W = (float)(s * 0.5);
            q.Normalize();
            return q;
        }

        /// <summary>Angle of the rotation between a and b, 0..180 (q and -q count as one).</summary>
        public static float QuatAngle(Quaternion a, Quaternion b)
        {
            return (float)(Math.Acos(Math.Min(Math.Abs(Quaternion.Dot(a, b)), 1f)) * 2 * 57.29578f);
        }
    }
}
