// Plain stand-in of the Unity engine's math types (Vector3, Vector4, Quaternion, Matrix4x4, Mathf, Bounds, Color, Rect),
// written for the mod's calls; not Unity's code.
using System;
using System.Globalization;

namespace UnityEngine
{
    public struct Vector3
    {
        public float x;
        public float y;
        public float z;

        public Vector3(float x, float y, float z)
        {
            this.x = x;
            this.y = y;
            this.z = z;
        }

        public static Vector3 zero => new Vector3(0f, 0f, 0f);
        public static Vector3 one => new Vector3(1f, 1f, 1f);
        public static Vector3 up => new Vector3(0f, 1f, 0f);
        public static Vector3 down => new Vector3(0f, -1f, 0f);
        public static Vector3 forward => new Vector3(0f, 0f, 1f);
        public static Vector3 right => new Vector3(1f, 0f, 0f);

        public float sqrMagnitude => x * x + y * y + z * z;

        public float magnitude => (float)Math.Sqrt((double)x * x + (double)y * y + (double)z * z);

        public Vector3 normalized
        {
            get
            {
                double m = Math.Sqrt((double)x * x + (double)y * y + (double)z * z);
                if (m < 1e-5)
                {
                    return zero;
                }
                return new Vector3((float)(x / m), (float)(y / m), (float)(z / m));
            }
        }

        public static Vector3 operator +(Vector3 a, Vector3 b) => new Vector3(a.x + b.x, a.y + b.y, a.z + b.z);
        public static Vector3 operator -(Vector3 a, Vector3 b) => new Vector3(a.x - b.x, a.y - b.y, a.z - b.z);
        public static Vector3 operator -(Vector3 a) => new Vector3(-a.x, -a.y, -a.z);
        public static Vector3 operator *(Vector3 a, float d) => new Vector3(a.x * d, a.y * d, a.z * d);
        public static Vector3 operator *(float d, Vector3 a) => new Vector3(a.x * d, a.y * d, a.z * d);
        public static Vector3 operator /(Vector3 a, float d) => new Vector3(a.x / d, a.y / d, a.z / d);

        public static bool operator ==(Vector3 a, Vector3 b)
        {
            double dx = (double)a.x - b.x;
            double dy = (double)a.y - b.y;
            double dz = (double)a.z - b.z;
            return dx * dx + dy * dy + dz * dz < 1e-10;
        }

        public static bool operator !=(Vector3 a, Vector3 b) => !(a == b);

        public override bool Equals(object obj)
        {
            return obj is Vector3 v && x.Equals(v.x) && y.Equals(v.y) && z.Equals(v.z);
        }

        public override int GetHashCode() => HashCode.Combine(x, y, z);

        public static float Dot(Vector3 a, Vector3 b) => (float)((double)a.x * b.x + (double)a.y * b.y + (double)a.z * b.z);

        public static Vector3 Cross(Vector3 a, Vector3 b)
        {
            return new Vector3(
                (float)((double)a.y * b.z - (double)a.z * b.y),
                (float)((double)a.z * b.x - (double)a.x * b.z),
                (float)((double)a.x * b.y - (double)a.y * b.x));
        }

        public static float Distance(Vector3 a, Vector3 b) => (a - b).magnitude;

        public static Vector3 ProjectOnPlane(Vector3 vector, Vector3 planeNormal)
        {
            double sqr = (double)planeNormal.x * planeNormal.x + (double)planeNormal.y * planeNormal.y + (double)planeNormal.z * planeNormal.z;
            // Here a plane normal whose squared length is below 1e-15 returns the vector
            // unchanged. Unity returns the vector unchanged only below Mathf.Epsilon, about
            // 1.4e-45. So a normal of length 1e-8 (squared 1e-16) is ignored here but projected
            // onto in Unity.
            if (sqr < 1e-15)
            {
                return vector;
            }
            double d = ((double)vector.x * planeNormal.x + (double)vector.y * planeNormal.y + (double)vector.z * planeNormal.z) / sqr;
            return new Vector3(
                (float)(vector.x - planeNormal.x * d),
                (float)(vector.y - planeNormal.y * d),
                (float)(vector.z - planeNormal.z * d));
        }

        public static float Angle(Vector3 from, Vector3 to)
        {
            double denom = Math.Sqrt((double)from.sqrMagnitude * to.sqrMagnitude);
            if (denom < 1e-15)
            {
                return 0f;
            }
            double dot = ((double)from.x * to.x + (double)from.y * to.y + (double)from.z * to.z) / denom;
            dot = Math.Max(-1.0, Math.Min(1.0, dot));
            return (float)(Math.Acos(dot) * 180.0 / Math.PI);
        }

        public static Vector3 Scale(Vector3 a, Vector3 b) => new Vector3(a.x * b.x, a.y * b.y, a.z * b.z);

        public static Vector3 MoveTowards(Vector3 current, Vector3 target, float maxDistanceDelta)
        {
            Vector3 diff = target - current;
            float dist = diff.magnitude;
            if (dist <= maxDistanceDelta || dist == 0f)
            {
                return target;
            }
            return current + diff / dist * maxDistanceDelta;
        }

        public static Vector3 ClampMagnitude(Vector3 vector, float maxLength)
        {
            if (vector.sqrMagnitude > maxLength * maxLength)
            {
                return vector.normalized * maxLength;
            }
            return vector;
        }

        public override string ToString()
        {
            CultureInfo c = CultureInfo.InvariantCulture;
            return "(" + x.ToString("F2", c) + ", " + y.ToString("F2", c) + ", " + z.ToString("F2", c) + ")";
        }
    }

    public struct Vector4
    {
        public float x;
        public float y;
        public float z;
        public float w;

        public Vector4(float x, float y, float z, float w)
        {
            this.x = x;
            this.y = y;
            this.z = z;
            this.w = w;
        }

        public static implicit operator Vector3(Vector4 v) => new Vector3(v.x, v.y, v.z);
    }

    public struct Quaternion
    {
        public float x;
        public float y;
        public float z;
        public float w;

        public Quaternion(float x, float y, float z, float w)
        {
            this.x = x;
            this.y = y;
            this.z = z;
            this.w = w;
        }

        public static Quaternion identity => new Quaternion(0f, 0f, 0f, 1f);

        public static Quaternion Euler(float x, float y, float z)
        {
            return AngleAxis(y, Vector3.up) * AngleAxis(x, Vector3.right) * AngleAxis(z, Vector3.forward);
        }

        public static Quaternion Euler(Vector3 euler) => Euler(euler.x, euler.y, euler.z);

        public static Quaternion operator *(Quaternion a, Quaternion b)
        {
            return new Quaternion(
                (float)((double)a.w * b.x + (double)a.x * b.w + (double)a.y * b.z - (double)a.z * b.y),
                (float)((double)a.w * b.y + (double)a.y * b.w + (double)a.z * b.x - (double)a.x * b.z),
                (float)((double)a.w * b.z + (double)a.z * b.w + (double)a.x * b.y - (double)a.y * b.x),
                (float)((double)a.w * b.w - (double)a.x * b.x - (double)a.y * b.y - (double)a.z * b.z));
        }

        public static Vector3 operator *(Quaternion q, Vector3 v)
        {
            // v' = v + 2w(u x v) + 2u x (u x v), u = (x, y, z)
            double ux = q.x, uy = q.y, uz = q.z, w = q.w;
            double tx = 2.0 * (uy * v.z - uz * v.y);
            double ty = 2.0 * (uz * v.x - ux * v.z);
            double tz = 2.0 * (ux * v.y - uy * v.x);
            return new Vector3(
                (float)(v.x + w * tx + (uy * tz - uz * ty)),
                (float)(v.y + w * ty + (uz * tx - ux * tz)),
                (float)(v.z + w * tz + (ux * ty - uy * tx)));
        }

        public static Quaternion Inverse(Quaternion q)
        {
            double n = (double)q.x * q.x + (double)q.y * q.y + (double)q.z * q.z + (double)q.w * q.w;
            if (n <= 0.0)
            {
                return identity;
            }
            return new Quaternion((float)(-q.x / n), (float)(-q.y / n), (float)(-q.z / n), (float)(q.w / n));
        }

        public static Quaternion AngleAxis(float angle, Vector3 axis)
        {
            double m = Math.Sqrt((double)axis.x * axis.x + (double)axis.y * axis.y + (double)axis.z * axis.z);
            if (m < 1e-10)
            {
                return identity;
            }
            double half = angle * Math.PI / 360.0;
            double s = Math.Sin(half) / m;
            return new Quaternion((float)(axis.x * s), (float)(axis.y * s), (float)(axis.z * s), (float)Math.Cos(half));
        }

        public static Quaternion FromToRotation(Vector3 fromDirection, Vector3 toDirection)
        {
            Vector3 from = fromDirection.normalized;
            Vector3 to = toDirection.normalized;
            if (from.sqrMagnitude == 0f || to.sqrMagnitude == 0f)
            {
                return identity;
            }
            double d = Vector3.Dot(from, to);
            if (d < -0.999999)
            {
                Vector3 axis = Vector3.Cross(Vector3.right, from);
                if (axis.sqrMagnitude < 1e-6f)
                {
                    axis = Vector3.Cross(Vector3.up, from);
                }
                return AngleAxis(180f, axis);
            }
            Vector3 c = Vector3.Cross(from, to);
            double qw = 1.0 + d;
            double n = Math.Sqrt((double)c.x * c.x + (double)c.y * c.y + (double)c.z * c.z + qw * qw);
            return new Quaternion((float)(c.x / n), (float)(c.y / n), (float)(c.z / n), (float)(qw / n));
        }

        public static Quaternion LookRotation(Vector3 forward) => LookRotation(forward, Vector3.up);

        public static Quaternion LookRotation(Vector3 forward, Vector3 upwards)
        {
            Vector3 f = forward.normalized;
            // A zero forward vector gives identity silently here. Unity also returns identity but
            // logs "Look rotation viewing vector is zero".
            if (f.sqrMagnitude == 0f)
            {
                return identity;
            }
            Vector3 r = Vector3.Cross(upwards, f);
            if (r.sqrMagnitude < 1e-10f)
            {
                r = Vector3.Cross(Math.Abs(f.y) < 0.9f ? Vector3.up : Vector3.forward, f);
            }
            r = r.normalized;
            Vector3 u = Vector3.Cross(f, r);

            // 3x3 matrix with columns r, u, f
            double m00 = r.x, m01 = u.x, m02 = f.x;
            double m10 = r.y, m11 = u.y, m12 = f.y;
            double m20 = r.z, m21 = u.z, m22 = f.z;
            double trace = m00 + m11 + m22;
            double qx, qy, qz, qw;
            if (trace > 0.0)
            {
                double s = Math.Sqrt(trace + 1.0) * 2.0;
                qw = 0.25 * s;
                qx = (m21 - m12) / s;
                qy = (m02 - m20) / s;
                qz = (m10 - m01) / s;
            }
            else if (m00 > m11 && m00 > m22)
            {
                double s = Math.Sqrt(1.0 + m00 - m11 - m22) * 2.0;
                qw = (m21 - m12) / s;
                qx = 0.25 * s;
                qy = (m01 + m10) / s;
                qz = (m02 + m20) / s;
            }
            else if (m11 > m22)
            {
                double s = Math.Sqrt(1.0 + m11 - m00 - m22) * 2.0;
                qw = (m02 - m20) / s;
                qx = (m01 + m10) / s;
                qy = 0.25 * s;
                qz = (m12 + m21) / s;
            }
            else
            {
                double s = Math.Sqrt(1.0 + m22 - m00 - m11) * 2.0;
                qw = (m10 - m01) / s;
                qx = (m02 + m20) / s;
                qy = (m12 + m21) / s;
                qz = 0.25 * s;
            }
            double n = Math.Sqrt(qx * qx + qy * qy + qz * qz + qw * qw);
            return new Quaternion((float)(qx / n), (float)(qy / n), (float)(qz / n), (float)(qw / n));
        }

        private static float Dot(Quaternion a, Quaternion b)
        {
            return (float)((double)a.x * b.x + (double)a.y * b.y + (double)a.z * b.z + (double)a.w * b.w);
        }

        /// <summary>
        /// Here small angles are returned as computed, whereas Unity's Quaternion.Angle returns 0
        /// whenever the absolute dot product of the two rotations exceeds 0.999999. For example,
        /// two rotations 0.1 degrees apart have a dot of cos(0.05°) ≈ 0.9999996, so Unity reports 0
        /// while this gives 0.1. The cut-off in Unity is roughly 0.16 degrees.
        /// </summary>
        public static float Angle(Quaternion a, Quaternion b)
        {
            // relative rotation r = conj(b) * a, angle = 2 * atan2(|r.xyz|, |r.w|) (accurate for small angles)
            double rx = (double)b.w * a.x - (double)b.x * a.w - (double)b.y * a.z + (double)b.z * a.y;
            double ry = (double)b.w * a.y - (double)b.y * a.w - (double)b.z * a.x + (double)b.x * a.z;
            double rz = (double)b.w * a.z - (double)b.z * a.w - (double)b.x * a.y + (double)b.y * a.x;
            double rw = (double)b.w * a.w + (double)b.x * a.x + (double)b.y * a.y + (double)b.z * a.z;
            double v = Math.Sqrt(rx * rx + ry * ry + rz * rz);
            if (v == 0.0 && rw == 0.0)
            {
                return 0f;
            }
            return (float)(2.0 * Math.Atan2(v, Math.Abs(rw)) * 180.0 / Math.PI);
        }

        public static bool operator ==(Quaternion a, Quaternion b) => Dot(a, b) > 0.999999f;

        public static bool operator !=(Quaternion a, Quaternion b) => !(a == b);

        public override bool Equals(object obj)
        {
            return obj is Quaternion q && x.Equals(q.x) && y.Equals(q.y) && z.Equals(q.z) && w.Equals(q.w);
        }

        public override int GetHashCode() => HashCode.Combine(x, y, z, w);

        public override string ToString()
        {
            CultureInfo c = CultureInfo.InvariantCulture;
            return "(" + x.ToString("F5", c) + ", " + y.ToString("F5", c) + ", " + z.ToString("F5", c) + ", " + w.ToString("F5", c) + ")";
        }
    }

    public struct Matrix4x4
    {
        public float m00, m01, m02, m03;
        public float m10, m11, m12, m13;
        public float m20, m21, m22, m23;
        public float m30, m31, m32, m33;

        public static Matrix4x4 identity
        {
            get
            {
                Matrix4x4 m = default;
                m.m00 = 1f;
                m.m11 = 1f;
                m.m22 = 1f;
                m.m33 = 1f;
                return m;
            }
        }

        private float Get(int row, int col)
        {
            switch (row * 4 + col)
            {
                case 0: return m00;
                case 1: return m01;
                case 2: return m02;
                case 3: return m03;
                case 4: return m10;
                case 5: return m11;
                case 6: return m12;
                case 7: return m13;
                case 8: return m20;
                case 9: return m21;
                case 10: return m22;
                case 11: return m23;
                case 12: return m30;
                case 13: return m31;
                case 14: return m32;
                case 15: return m33;
                default: throw new IndexOutOfRangeException("Invalid matrix index");
            }
        }

        private static Matrix4x4 FromArray(double[] a)
        {
            Matrix4x4 m;
            m.m00 = (float)a[0]; m.m01 = (float)a[1]; m.m02 = (float)a[2]; m.m03 = (float)a[3];
            m.m10 = (float)a[4]; m.m11 = (float)a[5]; m.m12 = (float)a[6]; m.m13 = (float)a[7];
            m.m20 = (float)a[8]; m.m21 = (float)a[9]; m.m22 = (float)a[10]; m.m23 = (float)a[11];
            m.m30 = (float)a[12]; m.m31 = (float)a[13]; m.m32 = (float)a[14]; m.m33 = (float)a[15];
            return m;
        }

        public static Matrix4x4 TRS(Vector3 pos, Quaternion q, Vector3 s)
        {
            double n = Math.Sqrt((double)q.x * q.x + (double)q.y * q.y + (double)q.z * q.z + (double)q.w * q.w);
            double x = 0.0, y = 0.0, z = 0.0, w = 1.0;
            if (n > 0.0)
            {
                x = q.x / n;
                y = q.y / n;
                z = q.z / n;
                w = q.w / n;
            }
            double r00 = 1.0 - 2.0 * (y * y + z * z), r01 = 2.0 * (x * y - z * w), r02 = 2.0 * (x * z + y * w);
            double r10 = 2.0 * (x * y + z * w), r11 = 1.0 - 2.0 * (x * x + z * z), r12 = 2.0 * (y * z - x * w);
            double r20 = 2.0 * (x * z - y * w), r21 = 2.0 * (y * z + x * w), r22 = 1.0 - 2.0 * (x * x + y * y);
            return FromArray(new double[]
            {
                r00 * s.x, r01 * s.y, r02 * s.z, pos.x,
                r10 * s.x, r11 * s.y, r12 * s.z, pos.y,
                r20 * s.x, r21 * s.y, r22 * s.z, pos.z,
                0.0, 0.0, 0.0, 1.0,
            });
        }

        public static Matrix4x4 operator *(Matrix4x4 a, Matrix4x4 b)
        {
            double[] r = new double[16];
            for (int i = 0; i < 4; i++)
            {
                for (int j = 0; j < 4; j++)
                {
                    double sum = 0.0;
                    for (int k = 0; k < 4; k++)
                    {
                        sum += (double)a.Get(i, k) * b.Get(k, j);
                    }
                    r[i * 4 + j] = sum;
                }
            }
            return FromArray(r);
        }

        public Vector3 MultiplyPoint3x4(Vector3 p)
        {
            return new Vector3(
                (float)((double)m00 * p.x + (double)m01 * p.y + (double)m02 * p.z + m03),
                (float)((double)m10 * p.x + (double)m11 * p.y + (double)m12 * p.z + m13),
                (float)((double)m20 * p.x + (double)m21 * p.y + (double)m22 * p.z + m23));
        }

        public Vector3 MultiplyVector(Vector3 v)
        {
            return new Vector3(
                (float)((double)m00 * v.x + (double)m01 * v.y + (double)m02 * v.z),
                (float)((double)m10 * v.x + (double)m11 * v.y + (double)m12 * v.z),
                (float)((double)m20 * v.x + (double)m21 * v.y + (double)m22 * v.z));
        }

        public Vector4 GetColumn(int index)
        {
            if (index < 0 || index > 3)
            {
                throw new IndexOutOfRangeException("Invalid column index!");
            }
            return new Vector4(Get(0, index), Get(1, index), Get(2, index), Get(3, index));
        }

        public Matrix4x4 transpose
        {
            get
            {
                double[] r = new double[16];
                for (int i = 0; i < 4; i++)
                {
                    for (int j = 0; j < 4; j++)
                    {
                        r[i * 4 + j] = Get(j, i);
                    }
                }
                return FromArray(r);
            }
        }

        public Matrix4x4 inverse
        {
            get
            {
                double a00 = m00, a01 = m01, a02 = m02, a03 = m03;
                double a10 = m10, a11 = m11, a12 = m12, a13 = m13;
                double a20 = m20, a21 = m21, a22 = m22, a23 = m23;
                double a30 = m30, a31 = m31, a32 = m32, a33 = m33;

                // 2x2 sub-determinants of the top two rows (s) and the bottom two rows (c)
                double s0 = a00 * a11 - a10 * a01;
                double s1 = a00 * a12 - a10 * a02;
                double s2 = a00 * a13 - a10 * a03;
                double s3 = a01 * a12 - a11 * a02;
                double s4 = a01 * a13 - a11 * a03;
                double s5 = a02 * a13 - a12 * a03;
                double c5 = a22 * a33 - a32 * a23;
                double c4 = a21 * a33 - a31 * a23;
                double c3 = a21 * a32 - a31 * a22;
                double c2 = a20 * a33 - a30 * a23;
                double c1 = a20 * a32 - a30 * a22;
                double c0 = a20 * a31 - a30 * a21;

                double det = s0 * c5 - s1 * c4 + s2 * c3 + s3 * c2 - s4 * c1 + s5 * c0;
                if (det == 0.0)
                {
                    return default;
                }
                double inv = 1.0 / det;
                return FromArray(new double[]
                {
                    (a11 * c5 - a12 * c4 + a13 * c3) * inv,
                    (-a01 * c5 + a02 * c4 - a03 * c3) * inv,
                    (a31 * s5 - a32 * s4 + a33 * s3) * inv,
                    (-a21 * s5 + a22 * s4 - a23 * s3) * inv,

                    (-a10 * c5 + a12 * c2 - a13 * c1) * inv,
                    (a00 * c5 - a02 * c2 + a03 * c1) * inv,
                    (-a30 * s5 + a32 * s2 - a33 * s1) * inv,
                    (a20 * s5 - a22 * s2 + a23 * s1) * inv,

                    (a10 * c4 - a11 * c2 + a13 * c0) * inv,
                    (-a00 * c4 + a01 * c2 - a03 * c0) * inv,
                    (a30 * s4 - a31 * s2 + a33 * s0) * inv,
                    (-a20 * s4 + a21 * s2 - a23 * s0) * inv,

                    (-a10 * c3 + a11 * c1 - a12 * c0) * inv,
                    (a00 * c3 - a01 * c1 + a02 * c0) * inv,
                    (-a30 * s3 + a31 * s1 - a32 * s0) * inv,
                    (a20 * s3 - a21 * s1 + a22 * s0) * inv,
                });
            }
        }

        public Quaternion rotation => Quaternion.LookRotation(GetColumn(2), GetColumn(1));

        public Vector3 lossyScale
        {
            get
            {
                return new Vector3(
                    ((Vector3)GetColumn(0)).magnitude,
                    ((Vector3)GetColumn(1)).magnitude,
                    ((Vector3)GetColumn(2)).magnitude);
            }
        }
    }

    public static class Mathf
    {
        public const float Deg2Rad = (float)(Math.PI / 180.0);
        public const float Rad2Deg = (float)(180.0 / Math.PI);

        public static float Abs(float f) => Math.Abs(f);
        public static float Min(float a, float b) => a < b ? a : b;
        public static float Max(float a, float b) => a > b ? a : b;

        public static float Clamp(float value, float min, float max)
        {
            if (value < min)
            {
                return min;
            }
            if (value > max)
            {
                return max;
            }
            return value;
        }

        public static float Clamp01(float value) => Clamp(value, 0f, 1f);
        public static float Sign(float f) => f >= 0f ? 1f : -1f;
        public static float Repeat(float t, float length) => Clamp(t - Floor(t / length) * length, 0f, length);

        public static float MoveTowards(float current, float target, float maxDelta)
        {
            if (Math.Abs(target - current) <= maxDelta)
            {
                return target;
            }
            return current + Sign(target - current) * maxDelta;
        }

        public static float Lerp(float a, float b, float t) => a + (b - a) * Clamp01(t);
        public static int CeilToInt(float f) => (int)Math.Ceiling(f);
        public static int RoundToInt(float f) => (int)Math.Round(f);
        public static float Sqrt(float f) => (float)Math.Sqrt(f);
        public static float Exp(float power) => (float)Math.Exp(power);
        public static float Floor(float f) => (float)Math.Floor(f);

    }

    public struct Bounds
    {
        private Vector3 m_Center;
        private Vector3 m_Extents;

        public Bounds(Vector3 center, Vector3 size)
        {
            m_Center = center;
            m_Extents = size * 0.5f;
        }

        public Vector3 center
        {
            get { return m_Center; }
            set { m_Center = value; }
        }

        public Vector3 size
        {
            get { return m_Extents * 2f; }
            set { m_Extents = value * 0.5f; }
        }

        public Vector3 extents
        {
            get { return m_Extents; }
            set { m_Extents = value; }
        }

        public void Encapsulate(Vector3 point)
        {
            Vector3 lo = m_Center - m_Extents;
            Vector3 hi = m_Center + m_Extents;
            lo = new Vector3(Math.Min(lo.x, point.x), Math.Min(lo.y, point.y), Math.Min(lo.z, point.z));
            hi = new Vector3(Math.Max(hi.x, point.x), Math.Max(hi.y, point.y), Math.Max(hi.z, point.z));
            m_Extents = (hi - lo) * 0.5f;
            m_Center = lo + m_Extents;
        }
    }

    public struct Color
    {
        public float r;
        public float g;
        public float b;
        public float a;

        public Color(float r, float g, float b)
        {
            this.r = r;
            this.g = g;
            this.b = b;
            a = 1f;
        }

        public Color(float r, float g, float b, float a)
        {
            this.r = r;
            this.g = g;
            this.b = b;
            this.a = a;
        }

        public static Color white => new Color(1f, 1f, 1f, 1f);
    }

    public struct Rect
    {
        public float x;
        public float y;
        public float width;
        public float height;

        public Rect(float x, float y, float width, float height)
        {
            this.x = x;
            this.y = y;
            this.width = width;
            this.height = height;
        }
    }
}
