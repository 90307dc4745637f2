/*
 * Builds a flat, square grid of water-surface vertices and drives a shader that colours it by
 * depth, light and fog. In the higher-quality mode the shader also gets two scrolling normal-map
 * layers, sky reflection and haze. The constructor sizes the grid and picks the effect file;
 * CalcGrid must then fill grid and the bounding box before FillVertexBuffer copies them into the
 * vertex and index buffers. UpdateEffect is called with the frame's camera, light and timer: its
 * first call also sends the fixed parameters through UpdateEffectOnce, and later calls send only
 * camera, light and scroll values.
 */
using System;
using Microsoft.DirectX;
using Microsoft.DirectX.Direct3D;

namespace RollinCoaster {
	public class Floorobject : GenericSceneObject {
		/// <summary>
		/// Set in the constructor from the performance grade; when true the low-quality effect file
		/// is loaded and both effect-update methods skip the TBN, reflection, scrolling and haze
		/// parameters.
		/// </summary>
		public bool isLowQEffect;
		public Vector3 position;
		public Vector2 size;
		public float colorDepthFactor;
		public float alphaDepthFactor;
		public float colorDepthMax;
		public ColorValue deepColor;
		public float skyReflectance;
		public float sunReflectance;
		public int numGrids;
		/// <summary>
		/// Indexed [i, j], with i stepping along X and j along Z; CalcGrid fills it with numGrids
		/// points per side.
		/// </summary>
		public Vector3[,] grid;
		public Vector2 scrollSpeed1;
		public Vector2 scrollSpeed2;
		public Vector2 texOffset1;
		public Vector2 texOffset2;
		public Matrix TBN;
		public float wavesTileFactor=1f;
		public float tileFactor=1f;
		
		public Floorobject(float xSize, float zSize, float waterHeight) {
			// The plane starts four sizes before the origin and spans nine, so it runs from -4 to
			// +5 times the given size; with xSize 100 the X range is -400 to 500.
			position=new Vector3(-xSize*4, waterHeight, -zSize*4);
			size=new Vector2(xSize*9, zSize*9);
			numGrids=40;
			// With 40 points per side, 39*39 cells of two triangles give 3042 triangles, 1600
			// vertices and 9126 indices; 1600 fits the 16-bit indices written in FillVertexBuffer.
			triangleCount=(numGrids-1)*(numGrids-1)*2;
			vertexCount=numGrids*numGrids;
			indicesCount=triangleCount*3;
			grid=new Vector3[numGrids, numGrids];
			effectFilename="normalmapseatech.fx";
			isLowQEffect=false;
			if (GameSetup.computerPerformance==GameSetup.Grade.Min) {
				isLowQEffect=true;
				effectFilename="normalmapseatechLowQ.fx";
			}
			textureFilename="";
			cubeTextureFilename="sky/sky4_small.dds";
			normalMapFilename="/normalmaps/nm1.jpg";
			vertexType=typeof(UserVertexFormats.PNTvertex);
			vertexFormat=UserVertexFormats.PNTvertex.FVF;
			elements=UserVertexFormats.PNTvertex.elements;
			material=new Material();
			ColorValue s=new ColorValue(1f, 1f, 1f, 0.9f);
			material.AmbientColor=new ColorValue(0.05f, 0.08f, 0.12f, 0.7f);
			material.DiffuseColor=new ColorValue(135, 200, 237, 255);
			material.SpecularColor=new ColorValue(0.3f, 0.3f, 0.3f, 0.7f);
			material.SpecularSharpness=8f;
			skyReflectance=0.5f;
			sunReflectance=0.8f;
			deepColor=new ColorValue(20, 27, 35, 255);
			float spd=0.015f;
			scrollSpeed1=new Vector2(1f, 0f)*spd;
			scrollSpeed2=new Vector2(0.4f, 0.3f)*spd;
			texOffset1=new Vector2(0f, 0f);
			texOffset2=new Vector2(0.3f, 0.2f);
			scrollSpeed1=new Vector2(1f, 0f)*spd;
			scrollSpeed2=new Vector2(0.99f, 0.14f)*spd;
			texOffset1=new Vector2(0f, 0f);
			texOffset2=new Vector2(0.3f, 0.2f);
			// Only the 3x3 part is set and the rest stays zero; a row vector times this matrix
			// turns (x, y, z) into (x, z, -y), so a tangent-space normal (0, 0, 1) becomes the
			// plane's up direction (0, 1, 0).
			TBN=new Matrix();
			TBN.M11=1f;
			TBN.M12=0f;
			TBN.M13=0f;
			TBN.M21=0f;
			TBN.M22=0f;
			TBN.M23=-1f;
			TBN.M31=0f;
			TBN.M32=1f;
			TBN.M33=0f;
		}
		/// <summary>
		/// Relies on the constructor's position, size and numGrids; points are evenly spaced so i=0
		/// sits on position and i=numGrids-1 reaches position plus size, and a fresh bounding box
		/// grows around every point.
		/// </summary>
		public void CalcGrid() {
			AABB=new AxisAlignedBoundingBox();
			float u;
			int i, j;
			for (i=0; i<numGrids; i++) {
				u=i/(float)(numGrids-1)*size.X;
				for (j=0; j<numGrids; j++) {
					grid[i, j]=new Vector3(position.X+u, position.Y, position.Z+
					           j/(float)(numGrids-1)*size.Y);
					AABB.CheckForMaxMin(grid[i, j]);
				}
			}
		}
		/// <summary>
		/// Needs CalcGrid to have run and the base's vertex and index buffers to exist. Vertices
		/// are written row by row, so point (i, j) lands at index i*numGrids+j, which the index
		/// loop relies on.
		/// </summary>
		public void FillVertexBuffer() {
			int ind=0;
			//Fill vertices
			UserVertexFormats.PNTvertex[] verts=
			  (UserVertexFormats.PNTvertex[])vertexBuffer.Lock(
			    0, LockFlags.None);
			int i, j;
			for (i=0; i<numGrids; i++)
				for (j=0; j<numGrids; j++) {
					verts[ind].position=grid[i, j];
					verts[ind].normal=new Vector3(0, 1, 0);
					// Texture coordinates run from 0 to tileFactor across the whole plane.
					verts[ind].tex0=new Vector2(i/(float)(numGrids-1)*tileFactor, j/(float)(numGrids-1)*tileFactor);
					ind++;
				}
			vertexBuffer.Unlock();
			// The loops always write numGrids squared vertices, so this throws only when numGrids
			// no longer matches the vertexCount set by the constructor.
			if (ind!=vertexCount) throw new Exception("vertexcount incorrect!");
			//Fill indices
			GraphicsStream gs=
			  indexBuffer.Lock(0, 0, LockFlags.None);
			// Each cell gives two triangles sharing the top-right/bottom-left diagonal; for the
			// first cell with 40 points per side the indices are 0, 1, 40 and 40, 1, 41.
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
		/// <summary>
		/// Sends the values that stay fixed across frames; because UpdateEffect calls this only
		/// once, later changes to fields such as colorDepthFactor or the material do not reach the
		/// shader.
		/// </summary>
		public void UpdateEffectOnce(Camera camera, LightProperties light) {
			//Effect parameters
			effect.SetValue("colorDepthFactor", colorDepthFactor);
			effect.SetValue("colorDepthMax", colorDepthMax);
			effect.SetValue("mapXSize", GameSetup.worldXSize);
			effect.SetValue("mapZSize", GameSetup.worldZSize);
			effect.SetValue("heightMap", texture);
			effect.SetValue("aMaterial", material.AmbientColor);
			effect.SetValue("dMaterial", material.DiffuseColor);
			effect.SetValue("sMaterial", material.SpecularColor);
			effect.SetValue("deepColor", deepColor);
			effect.SetValue("sunReflectance", sunReflectance);
			effect.SetValue("aLight", light.ambient);
			effect.SetValue("dLight", light.diffuse);
			effect.SetValue("sLight", light.specular);
			effect.SetValue("sLightPower", material.SpecularSharpness);
			effect.SetValue("fogColor", light.fogColor);
			effect.SetValue("fogStart", light.fogStart);
			effect.SetValue("fogRange", light.fogRange);
			if (!isLowQEffect) {
				effect.SetValue("TBN", TBN);
				effect.SetValue("alphaDepthFactor", alphaDepthFactor);
				effect.SetValue("envMap", cubeTexture);
				effect.SetValue("normalMap", normalMapTexture);
				effect.SetValue("tileFactor", wavesTileFactor);
				effect.SetValue("skyReflectance", skyReflectance);
			}
		}
	   
	   	public override void UpdateEffect(Camera camera, LightProperties light, Counter counter) {
			if (!isOnceUpdated) {
				UpdateEffectOnce(camera, light);
				isOnceUpdated=true;
			}
			// Light colours and fog are sent again on every call, after the one-time block, so
			// changes to the light still take effect.
			effect.SetValue("WVP", camera.viewProj);
			effect.SetValue("lightVec", FMath.Vector3To4Vec(light.lightVec));
			effect.SetValue("eyePos", FMath.Vector3To4Pos(camera.pos));
			effect.SetValue("aLight", light.ambient);
			effect.SetValue("dLight", light.diffuse);
			effect.SetValue("sLight", light.specular);
			effect.SetValue("fogColor", light.fogColor);
			effect.SetValue("fogStart", light.fogStart);
			effect.SetValue("fogRange", light.fogRange);
			if (!isLowQEffect) {
				// Each layer advances by speed times frame time, and a component is pulled back by
				// 1 once it reaches 1; for example X at 0.995 plus 0.015*1 gives 1.01, which
				// becomes 0.01.
				texOffset1+=scrollSpeed1*counter.dt;
				if (texOffset1.X>=1f) texOffset1.X-=1f;
				if (texOffset1.Y>=1f) texOffset1.Y-=1f;
				texOffset2+=scrollSpeed2*counter.dt;
				if (texOffset2.X>=1f) texOffset2.X-=1f;
				if (texOffset2.Y>=1f) texOffset2.Y-=1f;
				
				effect.SetValue("texOffset1", FMath.Vector2To4(texOffset1));
				effect.SetValue("texOffset2", FMath.Vector2To4(texOffset2));
				effect.SetValue("A", light.hazeDensity);
				effect.SetValue("H", light.hazeHeight);
				effect.SetValue("hazeColor", light.hazeColor);
				float saturatedArg, saturatedArg2;
				Vector3 AFact=new Vector3();
				// These terms are worked out from the sun's pitch by SkyBox.CalcSkyArgs on every
				// call and passed straight to the shader.
				SkyBox.CalcSkyArgs(light.sunPitchAngle, out saturatedArg, 
				                          out saturatedArg2, out AFact); 
				effect.SetValue("saturatedArg", saturatedArg);
				effect.SetValue("saturatedArg2", saturatedArg2);
				effect.SetValue("AFact", FMath.Vector3To4Vec(AFact));
			}
		}
	}
}
