using SharpDX;
using NORRARO.Vridge.API.Server.Utils;

namespace NORRARO.Vridge.Transmission.Utils
{
    /// <summary>
    /// Rotation helpers of the arm model and pose offsets: the API server's DofRemapper holds the
    /// math. Angles are in degrees.
    /// </summary>
    internal static class Math3D
    {
        public static float Clamp(float value, float min, float max) => DofRemapper.Clamp(value, min, max);

        public static Vector3 QuatMulVector(Quaternion rotation, Vector3 point) => DofRemapper.QuatMulVector(rotation, point);

        public static float VecAngle(Vector3 from, Vector3 to) => DofRemapper.VecAngle(from, to);

        public static Quaternion FromDirectionalVectors(Vector3 startVector, Vector3 endVector) => DofRemapper.FromDirectionalVectors(startVector, endVector);

        public static float QuatAngle(Quaternion a, Quaternion b) => DofRemapper.QuatAngle(a, b);
    }
}
