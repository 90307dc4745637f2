// Stand-in for Managed DirectX 1.1, namespace Microsoft.DirectX: the vector, matrix and plane math.
// No registry serves Managed DirectX, so this assembly replaces it. The math here computes for real,
// with the D3DX conventions the game rests on: left-handed, row vectors (v' = v * M), new Matrix() is zero,
// normalising a zero vector gives zero.
using System;

namespace Microsoft.DirectX
{
    /// <summary>
    /// Value types for vectors, matrices and planes, where Matrix reaches its sixteen fields
    /// through a private row-and-column indexer that multiplication, transposing and inversion all
    /// loop over, so index (2, 3) is M34. A product A * B applies A first to a row vector.
    /// TransformCoordinate divides by the w it computes, which stays 1 under an affine matrix but
    /// carries the view depth after PerspectiveFovLH. Invert throws an ArithmeticException only
    /// when a column's best pivot is exactly zero.
    /// </summary>
    public class DirectXException : Exception
    {
        public DirectXException() { }
        public DirectXException(string message) : base(message) { }
    }

    public struct Vector2
    {
        public float X, Y;

        public Vector2(float valueX, float valueY) { X = valueX; Y = valueY; }

        public static Vector2 operator +(Vector2 left, Vector2 right) => new Vector2(left.X + right.X, left.Y + right.Y);
        public static Vector2 operator -(Vector2 left, Vector2 right) => new Vector2(left.X - right.X, left.Y - right.Y);
        public static Vector2 operator *(Vector2 left, float right) => new Vector2(left.X * right, left.Y * right);
    }

    public struct Vector3
    {
        public float X, Y, Z;

        public Vector3(float valueX, float valueY, float valueZ) { X = valueX; Y = valueY; Z = valueZ; }

        public float Length() => (float)Math.Sqrt(X * X + Y * Y + Z * Z);

        public void Normalize()
        {
            float length = Length();
            if (length == 0) return;
            X /= length; Y /= length; Z /= length;
        }

        public static float Dot(Vector3 left, Vector3 right) => left.X * right.X + left.Y * right.Y + left.Z * right.Z;

        public static Vector3 Cross(Vector3 left, Vector3 right) =>
            new Vector3(left.Y * right.Z - left.Z * right.Y, left.Z * right.X - left.X * right.Z, left.X * right.Y - left.Y * right.X);

        public static Vector3 Lerp(Vector3 left, Vector3 right, float interpolater) => left + (right - left) * interpolater;

        public static Vector3 CatmullRom(Vector3 position1, Vector3 position2, Vector3 position3, Vector3 position4, float weightingFactor)
        {
            float s = weightingFactor, s2 = s * s, s3 = s2 * s;
            return 0.5f * (2 * position2 + (position3 - position1) * s
                + (2 * position1 - 5 * position2 + 4 * position3 - position4) * s2
                + (-1 * position1 + 3 * position2 - 3 * position3 + position4) * s3);
        }

        public static Vector3 TransformCoordinate(Vector3 source, Matrix sourceMatrix)
        {
            Matrix m = sourceMatrix;
            float x = source.X * m.M11 + source.Y * m.M21 + source.Z * m.M31 + m.M41;
            float y = source.X * m.M12 + source.Y * m.M22 + source.Z * m.M32 + m.M42;
            float z = source.X * m.M13 + source.Y * m.M23 + source.Z * m.M33 + m.M43;
            float w = source.X * m.M14 + source.Y * m.M24 + source.Z * m.M34 + m.M44;
            return new Vector3(x / w, y / w, z / w);
        }

        public void TransformCoordinate(Matrix sourceMatrix) { this = TransformCoordinate(this, sourceMatrix); }

        public static Vector3 operator +(Vector3 left, Vector3 right) => new Vector3(left.X + right.X, left.Y + right.Y, left.Z + right.Z);
        public static Vector3 operator -(Vector3 left, Vector3 right) => new Vector3(left.X - right.X, left.Y - right.Y, left.Z - right.Z);
        public static Vector3 operator -(Vector3 vec) => new Vector3(-vec.X, -vec.Y, -vec.Z);
        public static Vector3 operator *(Vector3 left, float right) => new Vector3(left.X * right, left.Y * right, left.Z * right);
        public static Vector3 operator *(float left, Vector3 right) => right * left;
        public static bool operator ==(Vector3 left, Vector3 right) => left.X == right.X && left.Y == right.Y && left.Z == right.Z;
        public static bool operator !=(Vector3 left, Vector3 right) => !(left == right);
        public override bool Equals(object obj) => obj is Vector3 v && v == this;
        public override int GetHashCode() => X.GetHashCode() ^ Y.GetHashCode() << 2 ^ Z.GetHashCode() >> 2;
        public override string ToString() => $"X: {X} Y: {Y} Z: {Z}";
    }

    public struct Vector4
    {
        public float X, Y, Z, W;

        public Vector4(float valueX, float valueY, float valueZ, float valueW) { X = valueX; Y = valueY; Z = valueZ; W = valueW; }

        public void Normalize()
        {
            float length = (float)Math.Sqrt(X * X + Y * Y + Z * Z + W * W);
            if (length == 0) return;
            X /= length; Y /= length; Z /= length; W /= length;
        }

        public static Vector4 CatmullRom(Vector4 position1, Vector4 position2, Vector4 position3, Vector4 position4, float weightingFactor)
        {
            float Spline(float p1, float p2, float p3, float p4)
            {
                float s = weightingFactor, s2 = s * s, s3 = s2 * s;
                return 0.5f * (2 * p2 + (p3 - p1) * s + (2 * p1 - 5 * p2 + 4 * p3 - p4) * s2 + (-p1 + 3 * p2 - 3 * p3 + p4) * s3);
            }
            return new Vector4(Spline(position1.X, position2.X, position3.X, position4.X), Spline(position1.Y, position2.Y, position3.Y, position4.Y),
                Spline(position1.Z, position2.Z, position3.Z, position4.Z), Spline(position1.W, position2.W, position3.W, position4.W));
        }
    }

    public struct Matrix
    {
        public float M11, M12, M13, M14, M21, M22, M23, M24, M31, M32, M33, M34, M41, M42, M43, M44;

        float this[int row, int column]
        {
            get
            {
                switch (row * 4 + column)
                {
                    case 0: return M11; case 1: return M12; case 2: return M13; case 3: return M14;
                    case 4: return M21; case 5: return M22; case 6: return M23; case 7: return M24;
                    case 8: return M31; case 9: return M32; case 10: return M33; case 11: return M34;
                    case 12: return M41; case 13: return M42; case 14: return M43; default: return M44;
                }
            }
            set
            {
                switch (row * 4 + column)
                {
                    case 0: M11 = value; break; case 1: M12 = value; break; case 2: M13 = value; break; case 3: M14 = value; break;
                    case 4: M21 = value; break; case 5: M22 = value; break; case 6: M23 = value; break; case 7: M24 = value; break;
                    case 8: M31 = value; break; case 9: M32 = value; break; case 10: M33 = value; break; case 11: M34 = value; break;
                    case 12: M41 = value; break; case 13: M42 = value; break; case 14: M43 = value; break; default: M44 = value; break;
                }
            }
        }

        public static Matrix Identity => new Matrix { M11 = 1, M22 = 1, M33 = 1, M44 = 1 };

        public static Matrix operator *(Matrix left, Matrix right)
        {
            Matrix product = new Matrix();
            for (int i = 0; i < 4; i++)
                for (int j = 0; j < 4; j++)
                {
                    float sum = 0;
                    for (int k = 0; k < 4; k++) sum += left[i, k] * right[k, j];
                    product[i, j] = sum;
                }
            return product;
        }

        public static Matrix TransposeMatrix(Matrix source)
        {
            Matrix transposed = new Matrix();
            for (int i = 0; i < 4; i++)
                for (int j = 0; j < 4; j++) transposed[i, j] = source[j, i];
            return transposed;
        }

        // Gauss-Jordan elimination with partial pivoting.
        public static Matrix Invert(Matrix source)
        {
            Matrix a = source, inverse = Identity;
            for (int column = 0; column < 4; column++)
            {
                int pivot = column;
                for (int row = column + 1; row < 4; row++)
                    if (Math.Abs(a[row, column]) > Math.Abs(a[pivot, column])) pivot = row;
                if (a[pivot, column] == 0) throw new ArithmeticException("Matrix is not invertible");
                for (int k = 0; k < 4; k++)
                {
                    float t = a[column, k]; a[column, k] = a[pivot, k]; a[pivot, k] = t;
                    t = inverse[column, k]; inverse[column, k] = inverse[pivot, k]; inverse[pivot, k] = t;
                }
                float scale = 1 / a[column, column];
                for (int k = 0; k < 4; k++) { a[column, k] *= scale; inverse[column, k] *= scale; }
                for (int row = 0; row < 4; row++)
                {
                    if (row == column) continue;
                    float factor = a[row, column];
                    for (int k = 0; k < 4; k++) { a[row, k] -= factor * a[column, k]; inverse[row, k] -= factor * inverse[column, k]; }
                }
            }
            return inverse;
        }

        public void Invert() { this = Invert(this); }

        public static Matrix Translation(Vector3 offset) => Translation(offset.X, offset.Y, offset.Z);

        static Matrix Translation(float x, float y, float z)
        {
            Matrix m = Identity;
            m.M41 = x; m.M42 = y; m.M43 = z;
            return m;
        }

        public static Matrix Scaling(float sx, float sy, float sz) => new Matrix { M11 = sx, M22 = sy, M33 = sz, M44 = 1 };

        public static Matrix Scaling(Vector3 v) => Scaling(v.X, v.Y, v.Z);

        public static Matrix RotationY(float angle)
        {
            float c = (float)Math.Cos(angle), s = (float)Math.Sin(angle);
            return new Matrix { M11 = c, M13 = -s, M22 = 1, M31 = s, M33 = c, M44 = 1 };
        }

        public static Matrix RotationAxis(Vector3 axisRotation, float angle)
        {
            Vector3 v = axisRotation;
            v.Normalize();
            float c = (float)Math.Cos(angle), s = (float)Math.Sin(angle), t = 1 - c;
            return new Matrix
            {
                M11 = t * v.X * v.X + c, M12 = t * v.X * v.Y + s * v.Z, M13 = t * v.X * v.Z - s * v.Y,
                M21 = t * v.X * v.Y - s * v.Z, M22 = t * v.Y * v.Y + c, M23 = t * v.Y * v.Z + s * v.X,
                M31 = t * v.X * v.Z + s * v.Y, M32 = t * v.Y * v.Z - s * v.X, M33 = t * v.Z * v.Z + c,
                M44 = 1
            };
        }

        // Roll about Z first, then pitch about X, then yaw about Y.
        public static Matrix RotationYawPitchRoll(float yaw, float pitch, float roll) =>
            RotationAxis(new Vector3(0, 0, 1), roll) * RotationAxis(new Vector3(1, 0, 0), pitch) * RotationY(yaw);

        public static Matrix PerspectiveFovLH(float fieldOfViewY, float aspectRatio, float znearPlane, float zfarPlane)
        {
            float yScale = 1 / (float)Math.Tan(fieldOfViewY / 2);
            return new Matrix
            {
                M11 = yScale / aspectRatio, M22 = yScale,
                M33 = zfarPlane / (zfarPlane - znearPlane), M34 = 1,
                M43 = -znearPlane * zfarPlane / (zfarPlane - znearPlane)
            };
        }
    }

    public struct Plane
    {
        public float A, B, C, D;

        public float Dot(Vector3 v) => A * v.X + B * v.Y + C * v.Z + D;

        public void Normalize()
        {
            float length = (float)Math.Sqrt(A * A + B * B + C * C);
            if (length == 0) return;
            A /= length; B /= length; C /= length; D /= length;
        }

        public static Plane FromPoints(Vector3 point1, Vector3 point2, Vector3 point3)
        {
            Vector3 normal = Vector3.Cross(point2 - point1, point3 - point1);
            normal.Normalize();
            return new Plane { A = normal.X, B = normal.Y, C = normal.Z, D = -Vector3.Dot(normal, point1) };
        }
    }
}
