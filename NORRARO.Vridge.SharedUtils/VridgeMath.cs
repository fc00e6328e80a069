using System;
using SharpDX;

namespace NORRARO.Vridge.SharedUtils
{
  public static class VridgeMath
  {
    /// <summary>
    /// Returns a rotation vector: the quaternion axis scaled by its angle in radians. For 90° about
    /// Z, length 0.7071, theta π/4, angle 2.2214, so roll is π/2. An identity quaternion gives all
    /// zeros.
    /// </summary>
    public static (float Pitch, float Yaw, float Roll) ToEuler(this Quaternion q) {
      var angle = 0.0;

      var sqx = q.X * q.X;
      var sqy = q.Y * q.Y;
      var sqz = q.Z * q.Z;

      var length = Math.Sqrt(sqx + sqy + sqz);

      if (length > 0) {
        var  w = q.W;
        var theta = Math.Atan2(length, w);
        if (w < 0) {
          // A negative w shifts theta so that the shorter rotation is returned.
          theta -= Math.PI;
        }

        angle = 2.0 * theta / length;
      }

      return ((float)(q.Y * angle), (float)(q.X * angle), (float)(q.Z * angle));
    }

    public static (float Pitch, float Yaw, float Roll) ToEulerDeg(this Quaternion q) {
      // Angles 2, 1 and 0 of the yxz sequence become pitch, yaw and roll, converted to degrees.
      var angles = QuaternionHelper.QuaternionToEuler(q, QuaternionHelper.RotSeq.yxz);
      return (MathUtil.RadiansToDegrees((float)angles[2]), MathUtil.RadiansToDegrees((float)angles[1]), MathUtil.RadiansToDegrees((float)angles[0]));
    }
  }
}
