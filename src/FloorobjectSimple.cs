/*
 * Builds a flat grid at a fixed height for a plain floor and drives a shader with its colour,
 * height, fog and haze. Only X and Z are stored per vertex; the height is sent to the shader as a
 * separate parameter. CalcGrid must run before FillVertexBuffer. UpdateEffect sets every parameter
 * on each call, with no one-time step.
 */
using System;
using Microsoft.DirectX;
using Microsoft.DirectX.Direct3D;

namespace RollinCoaster {
	public class FloorobjectSimple : GenericSceneObject {
		public Vector3 position;
		public Vector2 size;
		public float colorDepthFactor;
		public float alphaDepthFactor;
		public float colorDepthMax;
		public ColorValue color;
		public int numGrids;
		public Vector2[,] grid;
		
		/// <summary>
		/// Covers the same -4 to +5 times size span as the water surface; 50 points per side give
		/// 2500 vertices, 4802 triangles and 14406 indices.
		/// </summary>
		public FloorobjectSimple(float xSize, float zSize, float height, LightProperties light) {
			position=new Vector3(-xSize*4, height, -zSize*4);
			size=new Vector2(xSize*9, zSize*9);
			numGrids=50;
			triangleCount=(numGrids-1)*(numGrids-1)*2;
			vertexCount=numGrids*numGrids;
			indicesCount=triangleCount*3;
			grid=new Vector2[numGrids, numGrids];
			effectFilename="pos2floortech.fx";
			color=new ColorValue(20, 27, 35);
			vertexType=typeof(UserVertexFormats.Position2);
			vertexFormat=UserVertexFormats.Position2.FVF;
			elements=UserVertexFormats.Position2.elements;
		}
		
		public void CalcGrid() {
			AABB=new AxisAlignedBoundingBox();
			float u;
			int i, j;
			for (i=0; i<numGrids; i++) {
				u=i/(float)(numGrids-1)*size.X;
				for (j=0; j<numGrids; j++) {
					grid[i, j]=new Vector2(position.X+u, position.Z+
					           j/(float)(numGrids-1)*size.Y);
					// The bounding box takes 3D points, so each X/Z pair is placed at the plane's
					// height.
					AABB.CheckForMaxMin(new Vector3(grid[i, j].X, position.Y, grid[i, j].Y));
				}
			}
		}
		public void FillVertexBuffer() {
			int ind=0;
			//Fill vertices
			UserVertexFormats.Position2[] verts=
			  (UserVertexFormats.Position2[])vertexBuffer.Lock(
			    0, LockFlags.None);
			int i, j;
			for (i=0; i<numGrids; i++)
				for (j=0; j<numGrids; j++) {
					// Row-major order puts point (i, j) at index i*numGrids+j, matching the
					// indices written below.
					verts[ind++].position=grid[i, j];
				}
			vertexBuffer.Unlock();
			if (ind!=vertexCount) throw new Exception("vertexcount incorrect!");
			//Fill indices
			GraphicsStream gs=
			  indexBuffer.Lock(0, 0, LockFlags.None);
			// Uses the same two-triangles-per-cell layout as the water grid; with 2500 vertices
			// every index fits in a short.
			for (i=0; i<numGrids-1; i++)
				for (j=0; j<numGrids-1; j++) {
					short topLeft=(short)(i*numGrids+j);
					short topRight=(short)(topLeft+1);
					short bottomLeft=(short)((i+1)*numGrids+j);
					short bottomRight=(short)(bottomLeft+1);
					gs.Write(topLeft);
					gs.Write(topRight);
					gs.Write(bottomLeft);
					gs.Write(bottomLeft);
					gs.Write(topRight);
					gs.Write(bottomRight);
				}
			indexBuffer.Unlock();
		}
		
	   	public override void UpdateEffect(Camera camera, LightProperties light, Counter counter) {
			effect.SetValue("viewProj", camera.viewProj);
			// Underwater the floor is drawn black instead of its own colour.
			if (light.isUnderWater) effect.SetValue("floorColor", 
			                                        new ColorValue(0, 0, 0)); 
			else effect.SetValue("floorColor", color);
			effect.SetValue("height", position.Y);
			effect.SetValue("eyePos", FMath.Vector3To4Pos(camera.pos));
			effect.SetValue("fogColor", light.fogColor);
			effect.SetValue("fogStart", light.fogStart);
			effect.SetValue("fogRange", light.fogRange);
			effect.SetValue("A", light.hazeDensity);
			effect.SetValue("H", light.hazeHeight);
			effect.SetValue("hazeColor", light.hazeColor);
		}
	}
}
