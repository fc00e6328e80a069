using SharpDX;
using System;
using System.Numerics;
using System.Windows.Media.Media3D;
using Quaternion = System.Windows.Media.Media3D.Quaternion;
using Vector3 = SharpDX.Vector3;
using Vector3D = System.Windows.Media.Media3D.Vector3D;

namespace NORRARO.Vridge.Controllers.Model2DOF
{
	internal static class Helpers
	{
		/// <summary>
		/// Quaternion-vector multiplication.
		/// </summary>
		/// <param name="rotation">Quaternion</param>
		/// <param name="point">Point</param>
		/// <returns>Vector with transformed point.</returns>
		public static Vector3 QuatMulVector(SharpDX.Quaternion rotation, Vector3 point)
		{
			// Standard unit-quaternion rotation of a vector, expanded into a 3x3 matrix. A
			// non-unit quaternion also scales the result, so callers normalize first.
			float x2 = rotation.X * 2.0f;
			float y2 = rotation.Y * 2.0f;
			float z2 = rotation.Z * 2.0f;
			float xx = rotation.X * x2;
			float yy = rotation.Y * y2;
			float zz = rotation.Z * z2;
			float xy = rotation.X * y2;
			float xz = rotation.X * z2;
			float yz = rotation.Y * z2;
			float wx = rotation.W * x2;
			float wy = rotation.W * y2;
			float wz = rotation.W * z2;

			Vector3 res;
			// Each row is one row of the rotation matrix applied to the point. With the identity
			// quaternion (0,0,0,1) every product term is zero and the point is returned unchanged.
			res.X = (float)((1.0d - (yy + zz)) * point.X + (xy - wz) * point.Y + (xz + wy) * point.Z);
			res.Y = (float)((xy + wz) * point.X + (1.0d - (xx + zz)) * point.Y + (yz - wx) * point.Z);
			res.Z = (float)((xz - wy) * point.X + (yz + wx) * point.Y + (1.0d - (xx + yy)) * point.Z);
			return res;
		}

		/// <summary>
		/// Quaternion from yaw, pitch and roll in radians
		/// </summary>
		public static Quaternion QuaternionFromYawPitchRoll(float yaw, float pitch, float roll)
		{
			// Treats (pitch, yaw, roll) as a rotation vector (axis times angle), not as sequential
			// Euler angles. Its length is the total rotation angle.
			double vecNormSquared = pitch * pitch + yaw * yaw + roll * roll;
			double s = 0.0;
			double c = 1.0;

			// With all three angles zero, the division by mag is skipped and the identity
			// quaternion (0,0,0,1) results.
			if (vecNormSquared > 0.0)
			{
				double mag = Math.Sqrt(vecNormSquared);
				// Half-angle form divided by mag, so multiplying each component by s gives
				// axis*sin(angle/2). For example, yaw = pi alone gives (0,1,0,0).
				s = Math.Sin(mag * 0.5) / mag;
				c = Math.Cos(mag * 0.5);
			}

			return new Quaternion(pitch * s, yaw * s, roll * s, c);
		}
		/// <summary>
		/// Converts matrix to a flattened column-major order matrix.
		/// </summary>
		/// <param name="matrix">Matrix to change memory layout of.</param>
		/// <returns>Flattened matrix.</returns>
		public static float[] FlattenAsColumnMajor(this Matrix3D matrix)
		{
			// Matrix3D keeps translation in OffsetX/Y/Z rather than M41..M43, so those fields end
			// each column.
			return new float[]
				{
				(float)matrix.M11, (float)matrix.M21, (float)matrix.M31, (float)matrix.OffsetX, //First column
				(float)matrix.M12, (float)matrix.M22, (float)matrix.M32, (float)matrix.OffsetY, //Second column
				(float)matrix.M13, (float)matrix.M23, (float)matrix.M33, (float)matrix.OffsetZ, //Third column
				(float)matrix.M14, (float)matrix.M24, (float)matrix.M34, (float)matrix.M44, //Fourth column
				};
		}

		/// <summary>
		/// Converts angle in degrees to radians.
		/// </summary>
		/// <param name="angle">The angle to convert.</param>
		public static double ConvertToRadians(double angle)
		{
			// For example, 90 degrees gives about 1.5708 radians.
			return (Math.PI / 180.0) * angle;
		}

	}
}
