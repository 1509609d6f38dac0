// Stand-in for Managed DirectX (Microsoft.DirectX): the vector and matrix maths SjoelIt calls, in
// DirectX's left-handed row-vector convention. Multiply and invert are handed to System.Numerics.
using System;
using N = System.Numerics;

namespace Microsoft.DirectX
{
	public struct Vector2
	{
		public float X, Y;

		public Vector2(float x, float y) { X = x; Y = y; }

		public static Vector2 operator +(Vector2 a, Vector2 b) { return new Vector2(a.X + b.X, a.Y + b.Y); }
		public static Vector2 operator -(Vector2 a, Vector2 b) { return new Vector2(a.X - b.X, a.Y - b.Y); }
		public static Vector2 operator *(Vector2 v, float s) { return new Vector2(v.X * s, v.Y * s); }
		public static Vector2 operator *(float s, Vector2 v) { return v * s; }
		public static bool operator ==(Vector2 a, Vector2 b) { return a.X == b.X && a.Y == b.Y; }
		public static bool operator !=(Vector2 a, Vector2 b) { return !(a == b); }
		public override bool Equals(object o) { return o is Vector2 && this == (Vector2)o; }
		public override int GetHashCode() { return X.GetHashCode() ^ Y.GetHashCode(); }

		public static float Dot(Vector2 a, Vector2 b) { return a.X * b.X + a.Y * b.Y; }
		public float LengthSq() { return Dot(this, this); }
		public float Length() { return (float)Math.Sqrt(LengthSq()); }
		public void Normalize() { this = this * (1.0f / Length()); }
	}

	public struct Vector3
	{
		public float X, Y, Z;

		public Vector3(float x, float y, float z) { X = x; Y = y; Z = z; }

		internal N.Vector3 Numerics { get { return new N.Vector3(X, Y, Z); } }

		public static Vector3 operator +(Vector3 a, Vector3 b) { return new Vector3(a.X + b.X, a.Y + b.Y, a.Z + b.Z); }
		public static Vector3 operator -(Vector3 a, Vector3 b) { return new Vector3(a.X - b.X, a.Y - b.Y, a.Z - b.Z); }
		public static Vector3 operator *(Vector3 v, float s) { return new Vector3(v.X * s, v.Y * s, v.Z * s); }
		public static Vector3 operator *(float s, Vector3 v) { return v * s; }

		/// <summary>Transforms (x, y, z, 1) and divides by the resulting w.</summary>
		public static Vector3 TransformCoordinate(Vector3 v, Matrix m)
		{
			N.Vector4 r = N.Vector4.Transform(new N.Vector4(v.Numerics, 1.0f), m.mValue);
			return new Vector3(r.X / r.W, r.Y / r.W, r.Z / r.W);
		}
	}

	public struct Matrix
	{
		internal N.Matrix4x4 mValue;

		private Matrix(N.Matrix4x4 value) { mValue = value; }

		public static Matrix Identity { get { return new Matrix(N.Matrix4x4.Identity); } }

		public static Matrix Translation(Vector3 v) { return new Matrix(N.Matrix4x4.CreateTranslation(v.Numerics)); }

		public static Matrix operator *(Matrix a, Matrix b) { return new Matrix(a.mValue * b.mValue); }

		public void Invert() { N.Matrix4x4.Invert(mValue, out mValue); }

		public static Matrix LookAtLH(Vector3 eye, Vector3 target, Vector3 up)
		{
			N.Vector3 e = eye.Numerics;
			N.Vector3 z = N.Vector3.Normalize(target.Numerics - e);
			N.Vector3 x = N.Vector3.Normalize(N.Vector3.Cross(up.Numerics, z));
			N.Vector3 y = N.Vector3.Cross(z, x);
			return new Matrix(new N.Matrix4x4(
				x.X, y.X, z.X, 0,
				x.Y, y.Y, z.Y, 0,
				x.Z, y.Z, z.Z, 0,
				-N.Vector3.Dot(x, e), -N.Vector3.Dot(y, e), -N.Vector3.Dot(z, e), 1));
		}

		public static Matrix PerspectiveFovLH(float fieldOfViewY, float aspectRatio, float near, float far)
		{
			float yScale = 1.0f / (float)Math.Tan(fieldOfViewY / 2);
			float q = far / (far - near);
			return new Matrix(new N.Matrix4x4(
				yScale / aspectRatio, 0, 0, 0,
				0, yScale, 0, 0,
				0, 0, q, 1,
				0, 0, -q * near, 0));
		}
	}
}
