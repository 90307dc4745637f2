/*
 * Drives an animated lava surface over a ground heightmap. Each frame, UpdateLava eases
 * lavaFraction toward wantedLavaFraction. From that fraction it linearly interpolates the lava
 * height multiplier and the snow coefficients written onto the ground maps, resizes particle
 * systems and drives a looping rumble. Height and FindIndexLava map a world position into the fine
 * grid, and Height applies the same heightMult and heightAdd the shader receives. CreateGraphics
 * must run before UpdateEffect or UpdateEffectWorldPos, because it creates the textures and effect
 * those two read.
 */
namespace RollinCoaster
{
	#region Using
	using System;

	using Microsoft.DirectX;
	using Microsoft.DirectX.Direct3D;
	using Microsoft.DirectX.DirectInput;
	#endregion


	/// <summary>
	/// A GroundMap whose sampled heights pass through h * heightMult + heightAdd, with two
	/// scrolling texture layers.
	/// </summary>
	public class LavaMap : GroundMap {
		#region Fields
		public int lavaRaiseEventNr;
		public Vector2 scrollSpeed0;
		public Vector2 scrollSpeed1;
		public Vector2 texOffset0;
		public Vector2 texOffset1;
		/// <summary>
		/// lavaFraction is the current level, wantedLavaFraction the target it eases toward, and
		/// oldLavaFraction the value at the last particle resize.
		/// </summary>
		public float lavaFraction;
		public float wantedLavaFraction;
		public float oldLavaFraction;
		/// <summary>
		/// Endpoint pairs: each 0 value applies at lavaFraction 0 and each 1 value at lavaFraction
		/// 1.
		/// </summary>
		private float lavaHeight0 = 0.5f;
		private float lavaHeight1 = 1.1f;
		private float snowK0 = 4.5f;
		private float snowK1 = 0.38f;
		private float snowM0 = -0.11f;
		private float snowM1 = -0.52f;
		/// <summary>
		/// heightMult is overwritten on every UpdateLava call from CalculateLavaHeight.
		/// </summary>
		public float heightMult = 1.0f;
		public float heightAdd = -1.0f;
		#endregion


		#region Constructors
		/// <summary>
		/// Grid size and maxHeight come from the given ground map, and the desample factor sets
		/// this map's own resolution.
		/// </summary>
		public LavaMap(GroundMap groundMap, int groundMapDesampleFactor, string filename) : base(groundMap.sizeX, groundMap.sizeZ, groundMapDesampleFactor, groundMap.maxHeight, filename) {
			this.lavaRaiseEventNr = 0;
			float scale = 0.008f;
			this.scrollSpeed0 = new Vector2(1.0f, 0.0f) * scale;
			// The second layer scrolls diagonally at about the same speed as the first, so the two
			// layers drift apart.
			this.scrollSpeed1 = new Vector2(-0.72f, 0.72f) * scale;
			this.texOffset0 = new Vector2(0.0f, 0.0f);
			this.texOffset1 = new Vector2(0.3f, 0.2f);
		}
		#endregion


		#region Methods
		public void UpdateLava(GroundMap groundMap, GroundMap distGroundMap, StonesParticles stones, SmokeParticles smoke, LavaFlamesParticles lavaFlame, bool isLevelMode, Counter counter, Random rand, float distToVolcano, float lavaBalance, Level currentLevel)
		{
			// Clamp, not wrap
			if (this.wantedLavaFraction < 0.0f) this.wantedLavaFraction = 0.0f;
			// The upper clamp is skipped for the level with indexNum 87804, so the target can
			// exceed 1 there and every interpolation extrapolates past its 1 endpoint.
			if (currentLevel.indexNum == 87804)
			{
				// Doomsday?
			}
			else
			{
				if (this.wantedLavaFraction > 1.0f) this.wantedLavaFraction = 1.0f;
			}
			// Rate transition
			float dt = counter.dt;
			// During a zoom-out event the eased change uses dtTrue instead of dt.
			if (counter.isZoomOutEvent) dt = counter.dtTrue;
			// Each frame closes dt/5 of the remaining gap, an exponential approach; from 0 toward
			// 1 with dt 0.02 the fraction gains 0.004.
			float transitionChange = (this.wantedLavaFraction - this.lavaFraction) * dt / 5.0f; // Lava fraction changes one per X sec
			this.lavaFraction += transitionChange;
			// Is big change? -> Update particles
			bool isBigChange = false;
			// Particle counts are rebuilt only after the fraction drifts more than 0.01 from the
			// last rebuild, not on every frame.
			if (Math.Abs(this.lavaFraction - this.oldLavaFraction) > 0.01f) {
				this.oldLavaFraction = this.lavaFraction;
				isBigChange = true;
			}

			// Parameters
			this.heightMult = this.CalculateLavaHeight();
			// The distant ground map gets the same snow coefficients only in level mode.
			groundMap.snowK = this.CalculateSnowK();
			groundMap.snowM = this.CalculateSnowM();
			if (isLevelMode) {
				distGroundMap.snowK = this.CalculateSnowK();
				distGroundMap.snowM = this.CalculateSnowM();
			}

			// Particles
			if (isBigChange) {
				if (GameSetup.isStones) stones.UpdateNumParticles(this.lavaFraction);
				if (GameSetup.isSmoke) smoke.UpdateNumParticles(this.lavaFraction, isLevelMode);
				if (GameSetup.isLavaFlame) lavaFlame.UpdateNumParticles(this.lavaFraction);
			}

			// Rumble
			float distCoeff = 0.0f;
			distCoeff = this.lavaFraction;
			// Coefficient = fraction * 0.6 * (worldXSize/8) / distToVolcano; fraction 0.5 at
			// distance worldXSize/8 gives 0.3.
			distCoeff = distCoeff / (distToVolcano / (GameSetup.worldXSize / 8.0f)) * 0.6f;
			// On that one level the rumble is ten times stronger, and twice that while the
			// end-credits counter is positive.
			if (currentLevel.indexNum == 87804 && isLevelMode) {
				distCoeff *= 10.0f; // Doomsday
				if (counter.displayEndCreditsCounter > 0) distCoeff *= 2.0f;
			}
			if (distCoeff > 1.0f) distCoeff = 1.0f;
			// Below 0.05, or with no lava, the rumble is stopped instead of faded.
			if (this.lavaFraction > 0.0f && distCoeff > 0.05f) {
				if (!SoundHandler.IsPlaying(SoundHandler.SoundType.rumble1)) SoundHandler.PlayLoopingSound(SoundHandler.SoundType.rumble1);
				// The balance is the negated lavaBalance, halved.
				SoundHandler.SetBalance(SoundHandler.SoundType.rumble1, -lavaBalance * 0.5f);
				// The clamped coefficient becomes a 0 to 100 fade target.
				SoundHandler.FadeUp(SoundHandler.SoundType.rumble1, (int)(distCoeff * 100.0f), counter.dt);
			} else {
				if (SoundHandler.IsPlaying(SoundHandler.SoundType.rumble1)) SoundHandler.Stop(SoundHandler.SoundType.rumble1);
			}
		}


		public float CalculateLavaHeight() {
			// Linear interpolation: fraction 0 gives 0.5, fraction 1 gives 1.1, and 0.5 gives 0.8.
			return ((this.lavaHeight1 - this.lavaHeight0) * this.lavaFraction) + this.lavaHeight0;
		}

		public float CalculateSnowK() {
			// Runs from 4.5 at fraction 0 down to 0.38 at fraction 1.
			return ((this.snowK1 - this.snowK0) * this.lavaFraction) + this.snowK0;
		}

		public float CalculateSnowM() {
			return ((this.snowM1 - this.snowM0) * this.lavaFraction) + this.snowM0;
		}

		/// <summary>
		/// The value lasts only until the next UpdateLava call overwrites it.
		/// </summary>
		public void SetLavaHeight(float heightMult)
		{
			this.heightMult = heightMult;
		}


		/// <summary>
		/// this.heightMap contains the heightmap data in a 1D float array.
		/// Will retrieve the height from the heightmap for an arbitrary float point.
		/// </summary>
		public new float HeightMapCoords(float xMap, float zMap)
		{
			// The base map sample is scaled and offset like every other lava height.
			float height = base.HeightMapCoords(xMap, zMap);
			return height * this.heightMult + this.heightAdd;
		}


		/// <summary>
		/// Returns the lava height at a world position.
		/// Might not be perfectly accurate.
		/// </summary>
		public float Height(Level level, float x, float z)
		{
			// Overflow checks are in AnimatedObjectGroups
			// Search height
			float height;
			Vector3 levelWorldPos = level.worldPos;
			// The level origin shifts back by half of 255/worldMapSizeFactor in X and Z.
			levelWorldPos.X -= 255.0f / GameSetup.worldMapSizeFactor / 2.0f; // Due to pixel calcs correction
			levelWorldPos.Z -= 255.0f / GameSetup.worldMapSizeFactor / 2.0f;
			// A map coordinate where 0 to 1 spans the grid.
			float xMap = x / this.sizeX + levelWorldPos.X / 255.0f;
			float zMap = z / this.sizeZ + levelWorldPos.Z / 255.0f;
			float fCols = xMap * (this.numColsFine - 1);
			float fRows = zMap * (this.numRowsFine - 1);
			int col0 = (int)fCols;
			int row0 = (int)fRows;
			// The cell index is clamped so col0+1 and row0+1 stay inside the grid. The fractions
			// below use the clamped index, so outside points extrapolate along the edge triangle.
			if (col0 < 0) col0 = 0; if (col0 > this.numColsFine - 2) col0 = this.numColsFine - 2;
			if (row0 < 0) row0 = 0; if (row0 > this.numRowsFine - 2) row0 = this.numRowsFine - 2;
			// Fraction over quad
			float fracX = fCols - col0;
			float fracZ = fRows - row0;
			// Find triangle
			int col1, row1, col2, row2;
			col2 = col0 + 1; row2 = row0 + 1;
			// Each cell is split along its (col0,row0)-(col0+1,row0+1) diagonal; fracX 0.2 with
			// fracZ 0.7 takes the triangle holding (col0,row0+1).
			if (fracX < fracZ) { // Upper triangle
				col1 = col0; row1 = row0 + 1;
			} else { // Lower Triangle
				col1 = col0 + 1; row1 = row0;
			}
			// Calc triangle
			Vector3 v0 = new Vector3(col0, this.Heightmap(col0, row0), row0);
			Vector3 v1 = new Vector3(col1, this.Heightmap(col1, row1), row1);
			Vector3 v2 = new Vector3(col2, this.Heightmap(col2, row2), row2);
			// The plane Ax+By+Cz+D=0 is solved for y at (fCols, fRows). Normalizing does not move
			// that solution.
			Plane p = Plane.FromPoints(v0, v1, v2);
			p.Normalize();
			// Calc point on triangle
			height = -(p.D + fCols * p.A + fRows * p.C) / p.B;

			return height * this.heightMult + this.heightAdd;
		}


		/// <summary>
		/// Return indices of low-left triangle corner. Border protection. See Height() above.
		/// Returns true when position clamping occurred.
		/// </summary>
		public bool FindIndexLava(Level level, float x, float z, out int ix0, out int iz0, out float fracX, out float fracZ) {
			// Uses the same mapping and clamping as Height, and reports whether any index was
			// clamped.
			bool posWasClamped = false;
			Vector3 levelWorldPos = level.worldPos;
			levelWorldPos.X -= 255.0f / GameSetup.worldMapSizeFactor / 2.0f; // Due to pixel calcs correction
			levelWorldPos.Z -= 255.0f / GameSetup.worldMapSizeFactor / 2.0f;
			float xMap = x / this.sizeX + levelWorldPos.X / 255.0f;
			float zMap = z / this.sizeZ + levelWorldPos.Z / 255.0f;
			float fCols = xMap * (this.numColsFine - 1);
			float fRows = zMap * (this.numRowsFine - 1);
			ix0 = (int)fCols;
			iz0 = (int)fRows;
			if (ix0 < 0)						{posWasClamped = true; ix0 = 0;}
			if (ix0 > this.numColsFine - 2)		{posWasClamped = true; ix0 = this.numColsFine-2;}
			if (iz0 < 0)						{posWasClamped = true; iz0 = 0;}
			if (iz0 > this.numRowsFine - 2)		{posWasClamped = true; iz0 = this.numRowsFine-2;}
			// Fractions are measured from the clamped indices, so they can fall outside 0..1 when
			// clamping occurred.
			fracX = fCols - ix0;
			fracZ = fRows - iz0;
			return posWasClamped;
		}


		public void CreateGraphics(Microsoft.DirectX.Direct3D.Device device, bool isLevel, Level currentLevel) {
			// Vertex buffer
			this.CreateVertexBuffer(device, new VertexDeclaration(device, UserVertexFormats.PNTvertex.elements));
			// In level mode the buffer is filled through the distant-map routine.
			if (isLevel) this.FillVertexBufferDistantMap(currentLevel, false);
			else this.FillVertexBuffer();

			// Textures
			this.numSurfaceTex = 2;
			// Sized for the two textures loaded next, which UpdateEffect reads as indices 0 and 1.
			this.surfaceTex = new Texture[this.numSurfaceTex];
			string[] texNames = {"groundsea/lava0.png", "groundsea/lava1.png"};
			this.LoadTextures(device, texNames);
			
			// Effect
			this.subGrid.effect = CommonTasks.CreateEffect(device, "lavatech.fx");
		}


		public void ChangeModifiers(KeyboardState state, float dt)
		{
			if (state == null) return;

			// Holding D0 raises the target by 0.1 per unit of dt, and LeftShift lowers it instead.
			// UpdateLava clamps the result.
			if (state[Key.D0]) {
				if (state[Key.LeftShift]) {
					this.wantedLavaFraction -= 0.1f * dt;
				} else {
					this.wantedLavaFraction += 0.1f * dt;
				}
			}
		}


		/// <summary>
		/// Prepends a translation to the camera's viewProj. UpdateEffect writes the untranslated
		/// matrix to the same parameter, so whichever runs last wins.
		/// </summary>
		public void UpdateEffectWorldPos(Camera camera, Vector3 posModifier)
		{
			// Camera matrices
			this.subGrid.effect.SetValue("viewProj", Matrix.Translation(posModifier) * camera.viewProj);			
		}


		public void UpdateEffect(Camera camera, Counter counter, LightProperties light)
		{
			// Offsets advance by speed times dt, and a component that reaches 1 has 1 subtracted
			// once.
			this.texOffset0 += this.scrollSpeed0 * counter.dt;
			if (this.texOffset0.X >= 1.0f) this.texOffset0.X -= 1.0f;
			if (this.texOffset0.Y >= 1.0f) this.texOffset0.Y -= 1.0f;
			this.texOffset1 += this.scrollSpeed1 * counter.dt;
			if (this.texOffset1.X >= 1.0f) this.texOffset1.X -= 1.0f;
			if (this.texOffset1.Y >= 1.0f) this.texOffset1.Y -= 1.0f;

			// Camera matrices							
			this.subGrid.effect.SetValue("viewProj", camera.viewProj);
			this.subGrid.effect.SetValue("tex0", this.surfaceTex[0]);
			this.subGrid.effect.SetValue("tex1", this.surfaceTex[1]);
			this.subGrid.effect.SetValue("tileScale", this.textureTileScale);
			this.subGrid.effect.SetValue("texOffset0", FMath.Vector2To4(this.texOffset0));
			this.subGrid.effect.SetValue("texOffset1", FMath.Vector2To4(this.texOffset1));
			this.subGrid.effect.SetValue("heightMult", this.heightMult);
			this.subGrid.effect.SetValue("heightAdd", this.heightAdd);
			this.subGrid.effect.SetValue("eyePos", FMath.Vector3To4Pos(camera.pos));
			// W is 0, so normalizing affects only the direction.
			Vector4 lightVec = new Vector4(light.lightVec.X, light.lightVec.Y, light.lightVec.Z, 0.0f);
			lightVec.Normalize();
			this.subGrid.effect.SetValue("lightVec", lightVec); // Make unit vector
			this.subGrid.effect.SetValue("fogColor", light.fogColor);
			this.subGrid.effect.SetValue("fogStart", light.fogStart);
			this.subGrid.effect.SetValue("fogRange", light.fogRange);
			this.subGrid.effect.SetValue("A", light.hazeDensity);
			this.subGrid.effect.SetValue("H", light.hazeHeight); // Depends on center height of course!
			this.subGrid.effect.SetValue("hazeColor", light.hazeColor);
		}
		#endregion
	}
}
