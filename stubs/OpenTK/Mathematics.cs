// Stands in for OpenTK 4's OpenTK.Mathematics: the vectors and the row-major Matrix4 (row vectors,
// translation in the last row) that Torchlight Depths uses.
using System;

namespace OpenTK.Mathematics
{
    public struct Vector2
    {
        public float X, Y;
        public Vector2(float x, float y) { X = x; Y = y; }
    }

    public struct Vector2i
    {
        public int X, Y;
        public Vector2i(int x, int y) { X = x; Y = y; }
    }

    public struct Vector3
    {
        public float X, Y, Z;
        public Vector3(float x, float y, float z) { X = x; Y = y; Z = z; }
        public static readonly Vector3 UnitY = new(0f, 1f, 0f);
        public static Vector3 operator +(Vector3 a, Vector3 b) => new(a.X + b.X, a.Y + b.Y, a.Z + b.Z);
        internal static Vector3 Sub(Vector3 a, Vector3 b) => new(a.X - b.X, a.Y - b.Y, a.Z - b.Z);
        internal static float Dot(Vector3 a, Vector3 b) => a.X * b.X + a.Y * b.Y + a.Z * b.Z;
        internal static Vector3 Cross(Vector3 a, Vector3 b) => new(a.Y * b.Z - a.Z * b.Y, a.Z * b.X - a.X * b.Z, a.X * b.Y - a.Y * b.X);
        internal Vector3 Normalized() { float l = MathF.Sqrt(Dot(this, this)); return new(X / l, Y / l, Z / l); }
    }

    public struct Vector4
    {
        public float X, Y, Z, W;
        public Vector4(float x, float y, float z, float w) { X = x; Y = y; Z = z; W = w; }
    }

    public static class MathHelper
    {
        public static float DegreesToRadians(float degrees) => degrees * MathF.PI / 180f;
    }

    // Row-major; a point is a row vector multiplied on the left (v * M), as the shaders do.
    public struct Matrix4
    {
        public Vector4 Row0, Row1, Row2, Row3;

        public Matrix4(Vector4 row0, Vector4 row1, Vector4 row2, Vector4 row3) { Row0 = row0; Row1 = row1; Row2 = row2; Row3 = row3; }

        private static Matrix4 Rows(float m11, float m12, float m13, float m14, float m21, float m22, float m23, float m24,
                                    float m31, float m32, float m33, float m34, float m41, float m42, float m43, float m44)
            => new(new(m11, m12, m13, m14), new(m21, m22, m23, m24), new(m31, m32, m33, m34), new(m41, m42, m43, m44));

        public static Matrix4 CreateTranslation(float x, float y, float z) => Rows(1, 0, 0, 0, 0, 1, 0, 0, 0, 0, 1, 0, x, y, z, 1);

        public static Matrix4 CreateScale(float s) => Rows(s, 0, 0, 0, 0, s, 0, 0, 0, 0, s, 0, 0, 0, 0, 1);

        public static Matrix4 CreateRotationY(float a)
        {
            float c = MathF.Cos(a), s = MathF.Sin(a);
            return Rows(c, 0, -s, 0, 0, 1, 0, 0, s, 0, c, 0, 0, 0, 0, 1);
        }

        // OpenGL's clip space: depth -1 at near, 1 at far.
        public static Matrix4 CreatePerspectiveFieldOfView(float fovy, float aspect, float depthNear, float depthFar)
        {
            // No argument is checked here, so a zero fovy or aspect, or equal near and far, gives
            // infinite or NaN entries, and near beyond far reverses the depth mapping; OpenTK
            // throws ArgumentOutOfRangeException for a fovy outside (0, π], a non-positive aspect
            // or depth, or depthNear at or beyond depthFar.
            float f = 1f / MathF.Tan(fovy / 2f);
            float d = depthNear - depthFar;
            return Rows(f / aspect, 0, 0, 0, 0, f, 0, 0, 0, 0, (depthFar + depthNear) / d, -1, 0, 0, 2f * depthFar * depthNear / d, 0);
        }

        public static Matrix4 CreateOrthographicOffCenter(float left, float right, float bottom, float top, float depthNear, float depthFar)
            => Rows(2f / (right - left), 0, 0, 0, 0, 2f / (top - bottom), 0, 0, 0, 0, -2f / (depthFar - depthNear), 0,
                    -(right + left) / (right - left), -(top + bottom) / (top - bottom), -(depthFar + depthNear) / (depthFar - depthNear), 1);

        public static Matrix4 LookAt(Vector3 eye, Vector3 target, Vector3 up)
        {
            Vector3 z = Vector3.Sub(eye, target).Normalized();
            Vector3 x = Vector3.Cross(up, z).Normalized();
            Vector3 y = Vector3.Cross(z, x);
            return Rows(x.X, y.X, z.X, 0, x.Y, y.Y, z.Y, 0, x.Z, y.Z, z.Z, 0,
                        -Vector3.Dot(x, eye), -Vector3.Dot(y, eye), -Vector3.Dot(z, eye), 1);
        }

        public static Matrix4 operator *(Matrix4 a, Matrix4 b)
        {
            static Vector4 Row(Vector4 r, Matrix4 m) => new(
                r.X * m.Row0.X + r.Y * m.Row1.X + r.Z * m.Row2.X + r.W * m.Row3.X,
                r.X * m.Row0.Y + r.Y * m.Row1.Y + r.Z * m.Row2.Y + r.W * m.Row3.Y,
                r.X * m.Row0.Z + r.Y * m.Row1.Z + r.Z * m.Row2.Z + r.W * m.Row3.Z,
                r.X * m.Row0.W + r.Y * m.Row1.W + r.Z * m.Row2.W + r.W * m.Row3.W);
            return new(Row(a.Row0, b), Row(a.Row1, b), Row(a.Row2, b), Row(a.Row3, b));
        }
    }
}
