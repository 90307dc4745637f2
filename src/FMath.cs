/*
 * Static float and Direct3D vector helpers: wrappers that cast System.Math double results to
 * float, small Vector3 and Vector4 builders and component-wise operations, and geometry routines
 * for plane projection and triangle normals. The routines build on each other: isOdd and Remainder
 * use Floor and Ceil, AtanFull uses Atan, and CalcNormal falls back to Up. The public static PI is
 * the only shared state.
 */
using System;
using Microsoft.DirectX;


namespace RollinCoaster
{

	// ====================================== //
	// ============= FMath

	public static class FMath
	{
		public static bool isOdd(float arg){
			// Floors the value, then halves, floors and doubles it; only even integers come back
			// unchanged, e.g. 3.7 gives 3, then 1, then 2, which differs from 3, so it is odd, and
			// -3 gives -2, then -4, also odd.
			if( Floor(Floor(arg)/2.0f)*2.0f == Floor(arg) )
				return false;
			return true;
		}
		public static float Remainder(float arg){
			// Strips the integer part toward zero, so the result keeps the sign of arg: 2.3 gives
			// 0.3 and -2.3 gives -0.3.
			if( arg > 0 )
				arg -= Floor(arg);
			else
				arg -= Ceil(arg);
			return arg;
		}
		public static float Ceil(float arg){
			return (float)Math.Ceiling(arg);
		}
		public static float PI = 3.1415927f;
		
		public static float AtanFull(float x, float y){
			float arg = 0f;		// Argument new direction

			// calculates the arc-tangent from x and y, accounting for a negative
			// denominator, arriving at the correct value in any situation
			if (x == 0) {
				if (y == 0) arg = 0;		// special case: result undefined, set to 0
				else if (y < 0) arg = -PI / 2;
				else if (y > 0) arg = PI / 2;
			} else if (x > 0) {
				arg = Atan(y / x);
			} else if (x < 0) {
				// For negative x the result lies between PI/2 and 3PI/2, e.g. x=-1, y=-1 gives PI
				// - Atan(-1) = 5PI/4, so the full range is -PI/2 to 3PI/2.
				arg = PI - Atan(-y / x);
			}

			return arg;
		}
		
		public static Vector3 Add(Vector3 vec, float farg){
			return new Vector3(vec.X+farg, vec.Y+farg, vec.Z+farg);
		}
		
		public static Vector3 ProjectOnPlane(Vector3 planeNormal, Vector3 vec){
			// The double cross product removes the part of vec along planeNormal, leaving a
			// direction in the plane; the dot product then gives vec's length along it.
			Vector3 proj = Vector3.Cross( Vector3.Cross(planeNormal, vec), planeNormal);
			proj.Normalize();
			Vector3 res = Vector3.Dot(vec, proj)*proj;
			
			return res;
		}

		public static Vector3 AbsVec3(Vector3 vec){
			return new Vector3(Math.Abs(vec.X), Math.Abs(vec.Y), Math.Abs(vec.Z));
		}

		public static Vector3 SignVec3(Vector3 vec){
			return new Vector3(Math.Sign(vec.X), Math.Sign(vec.Y), Math.Sign(vec.Z));
		}

		public static Vector3 Unity(){
			return new Vector3(1.0f, 1.0f, 1.0f);
		}

		public static Vector3 Right(){
			return new Vector3(1.0f, 0.0f, 0.0f);
		}

		public static Vector3 Up(){
			return new Vector3(0.0f, 1.0f, 0.0f);
		}
		public static Vector3 Look(){
			return new Vector3(0.0f, 0.0f, 1.0f);
		}
		public static Vector4 Vector2To4(Vector2 vec){
			return new Vector4(vec.X, vec.Y, 0.0f, 0.0f);
		}

		public static Vector4 Vector3To4Pos(Vector3 vec){
			// A w of 1 lets a matrix transform apply translation to a position, while the w of 0
			// in Vector3To4Vec leaves directions untranslated.
			return new Vector4(vec.X, vec.Y, vec.Z, 1.0f);
		}

		public static Vector4 Vector3To4Vec(Vector3 vec){
			return new Vector4(vec.X, vec.Y, vec.Z, 0.0f);
		}
		
		public static Vector3 MulPiece(Vector3 vec1, Vector3 vec2){
			return new Vector3(vec1.X*vec2.X, vec1.Y*vec2.Y, vec1.Z*vec2.Z);
		}
		
		public static float Floor(float arg){
			return (float)Math.Floor(arg);
		}
		
		public static float Cos(float angle){
			return (float)Math.Cos(angle);
		}
		public static float Sin(float angle){
			return (float)Math.Sin(angle);
		}
		public static float Acos(float arg){
			return (float)Math.Acos(arg);
		}
		public static float Asin(float arg){
			return (float)Math.Asin(arg);
		}
		public static float Atan(float arg){
			return (float)Math.Atan(arg);
		}
		public static float Sqrt(float arg){
			return (float)Math.Sqrt(arg);
		}
		public static float Sq(float arg){
			return arg*arg;
		}
	
		public static float Pow(float argx, float argy){
			return (float)Math.Pow(argx,argy);
		}

		public static Vector3 CalcNormal(Vector3 point0, Vector3 point1, Vector3 point2)
		{
			Vector3 result = Vector3.Cross(point1 - point0, point2 - point0);
			result.Normalize();
			// A normalized vector has length 1, so a shorter result means the cross product could
			// not be normalized, and Up is used instead.
			if( result.Length() < 0.9f )
			{
				result = FMath.Up();
			}
			return result;
		}
				
		public static Vector3[] CalcNormals(Vector3[] vertVec, float normMult)
		{
        		Vector3 result;
	        	Vector3 u;
    	    	Vector3 v;
				Vector3[] normals = new Vector3[vertVec.Length];

				// Reads the array as a list of triangles, three vertices each, so its length must
				// be a multiple of three; all three vertices get the same face normal, scaled by
				// normMult.
				for( int i = 0; i < vertVec.Length; i+=3 )
				{
					u = vertVec[i+1] - vertVec[i];
					v = vertVec[i+2] - vertVec[i];
					result = Vector3.Cross(u, v);
					result.Normalize();
					
					for( int p = 0; p < 3; p++ )
					{
						normals[i+p] = new Vector3();
						normals[i+p].X = result.X * normMult;
						normals[i+p].Y = result.Y * normMult;				
						normals[i+p].Z = result.Z * normMult;				
					}
				}

		return normals;
		}
	}

}
