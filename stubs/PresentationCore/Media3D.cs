// Stand-in for the 3-D math types of WPF's PresentationCore (System.Windows.Media.Media3D), which
// Mono does not ship: referenced instead of the framework assembly on non-Windows builds of the
// projects that are no WPF programs (Directory.Build.targets). Only the members the controllers
// (007, 008) call.
namespace System.Windows.Media.Media3D
{
    public struct Vector3D
    {
        public double X, Y, Z;

        public Vector3D(double x, double y, double z) { X = x; Y = y; Z = z; }

        public double Length => Math.Sqrt(X * X + Y * Y + Z * Z);

        public void Normalize() => this = this * (1 / Length);

        public static Vector3D operator +(Vector3D a, Vector3D b) => new Vector3D(a.X + b.X, a.Y + b.Y, a.Z + b.Z);
        public static Vector3D operator -(Vector3D a, Vector3D b) => new Vector3D(a.X - b.X, a.Y - b.Y, a.Z - b.Z);
        public static Vector3D operator *(Vector3D v, double s) => new Vector3D(v.X * s, v.Y * s, v.Z * s);
    }

    public struct Quaternion
    {
        public double X, Y, Z, W;

        public Quaternion(double x, double y, double z, double w) { X = x; Y = y; Z = z; W = w; }
    }

    public struct Matrix3D
    {
        public double M11, M12, M13, M14, M21, M22, M23, M24, M31, M32, M33, M34, OffsetX, OffsetY, OffsetZ, M44;
    }
}
