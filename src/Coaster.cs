using System;
using Microsoft.DirectX;
using Microsoft.DirectX.Direct3D;
using System.Windows.Forms;
using System.IO;

namespace RollinCoaster
{
    /// <summary>
    /// A coaster track built from segments and railings.
    /// </summary>
    public class Coaster : GenericSceneObject
    {
        /// <summary>
        /// Permutation of the meshed segment indices 0..nSegments-2, ordered nearest-first by
        /// SortSegments. Every draw method rebuilds it as the identity order when it is null or its
        /// length no longer matches nSegments - 1.
        /// </summary>
        public int[] sortedSegmentInd;
        /// <summary>
        /// Indexed by segment number, not by sorted position, so SortSegments compares entries
        /// through sortedSegmentInd.
        /// </summary>
        public float[] distToCameraArray;
        public float timeSorted;

        /// <summary>
        /// Holds only the last path component of the name used by LoadFromFile or SaveToFile, split
        /// on both '/' and '\'.
        /// </summary>
        public string filename = "";
        public int nZ;
        public int maxNzTot;    // Maximum total number of subsegments for the entire coaster.
        /// <summary>
        /// Sum of nZ over segments 1..nSegments-3, taken in CalcSegments before any scaling; it
        /// decides whether the subdivision counts are scaled down.
        /// </summary>
        public int nNz;         // Number of turning subsegments within each main segment.

        public int nX;
        /// <summary>
        /// Count of control segments. Segment nSegments-1 is never meshed and serves only as the
        /// far Catmull-Rom control, which is why railings, sorting and most drawing loops stop at
        /// nSegments - 2.
        /// </summary>
        public int nSegments;

        public CoasterSegment[] segments;

        /// <summary>
        /// Read from the file header by LoadFromFile. The railing loops in this class decide by
        /// null entries in railingsT rather than by this count.
        /// </summary>
        public int nRailings = 0;				// 0 no railings, 1 railings on one side, 2 railings on both sides.
        /// <summary>
        /// railingsT[i, side] belongs to segment i. Side 0 follows the last surface column of the
        /// segment profile and side 1 the first. A null entry means no railing, and every loop over
        /// this array tests for null first.
        /// </summary>
        public CoasterRailing[,] railingsT;

        /// <summary>
        /// Both flags become true only after LoadFromFile finishes the matching part of the file;
        /// an EndOfStreamException during segments leaves both false.
        /// </summary>
        public bool isLoadedSegments = false;
        public bool isLoadedRailings = false;

        /// <summary>
        /// Initial coaster settings
        /// </summary>
        public void InitCoasterGraphics()
        {
            // Sets up the one-quad-wide strip drawn by FillVertexBuffer and
            // FillVertexBufferWorldCoords, not the full segment meshes.
            vertexType = typeof(UserVertexFormats.PNTvertex);
            vertexFormat = UserVertexFormats.PNTvertex.FVF;
            elements = UserVertexFormats.PNTvertex.elements;

            // Two vertices per strip row and two triangles per quad. For example nSegments = 10
            // gives 20 vertices, 54 indices and 18 triangles. The fill methods write exactly 2 *
            // (nSegments - 1) + 2 = 2 * nSegments vertices, which matches.
            vertexCount = 2 * nSegments;
            indicesCount = (nSegments - 1) * 6;
            triangleCount = indicesCount / 3;

            effectFilename = "coastersimpletech.fx";
            textureFilename = "coaster/metallsmall.dds";

            material = new Material();
            material.AmbientColor = new ColorValue(1, 1, 1);
            material.DiffuseColor = new ColorValue(1, 1, 1);
            material.SpecularColor = new ColorValue(1, 1, 1);
            material.SpecularSharpness = 16.0f;
        }

        /// <summary>
        /// Builds the strip in the level's map space. For each meshed segment it takes the centre
        /// surface column (nSurf / 2) at the segment's first row and rescales X and Z from world
        /// size into map units. It then emits that point plus a second point offset sideways, and
        /// closes with the far end of the last meshed segment. As a side effect it raises
        /// level.worldPos.Y to the highest mapped point.
        /// </summary>
        public void FillVertexBuffer(Level level)
        {
            UserVertexFormats.PNTvertex[] vertices = (UserVertexFormats.PNTvertex[])vertexBuffer.Lock(0, 0);

            Vector3 pa = new Vector3();
            Vector3 wpos = new Vector3();
            Vector3 pb = new Vector3();
            Vector3 n = new Vector3();
            Vector3 right = new Vector3();

            Vector2 tex = new Vector2();

            // Y is rescaled separately from X and Z: world height maps onto
            // GameSetup.worldMapHeight, while X and Z use the constant 255 over
            // worldMapSizeFactor.
            float worldHeight= GameSetup.GetWorldHeight(level.worldXSize);
            AABB = new AxisAlignedBoundingBox();
            float heightOffset = 0;

            int k = 0;
            for (int i = 0; i < nSegments - 1; i++)
            {
                pa = segments[i].vertPos[segments[i].nSurf / 2, 0];

				// Shifting worldPos back by half of 255 / worldMapSizeFactor centres the mapped
				// track on level.worldPos. For example, with a factor of 2 the shift is 63.75, so
				// pa.X from 0 to worldXSize lands between worldPos.X - 63.75 and worldPos.X +
				// 63.75.
				wpos = level.worldPos;
	            wpos.X -= 255f / GameSetup.worldMapSizeFactor / 2;
		        wpos.Z -= 255f / GameSetup.worldMapSizeFactor / 2;

				pb.X = wpos.X + pa.X / level.worldXSize * 255f / GameSetup.worldMapSizeFactor;
                pb.Z = wpos.Z + pa.Z / level.worldZSize * 255f / GameSetup.worldMapSizeFactor;

                pb.Y = pa.Y / worldHeight * GameSetup.worldMapHeight;

                // The normal gets the same per-axis scaling as the positions and is then
                // normalised, so only its direction in the squashed map space survives.
                n = segments[i].vertNorm[segments[i].nSurf / 2, 0];
                n.X = n.X / level.worldXSize * 255;
                n.Z = n.Z / level.worldZSize * 255;
                n.Y = n.Y / worldHeight * GameSetup.worldMapHeight;
                n.Normalize();

                tex.X = 0.0f;
                // tex.Y = i / 10 makes the texture repeat once every ten segments along the strip;
                // tex.X is 0 on this edge and 1 on the offset edge.
                tex.Y = i / 10.0f;

                // heightOffset starts at 0, so the value later written into level.worldPos.Y is
                // never negative.
                if (pb.Y > heightOffset) heightOffset = pb.Y;

                vertices[k].position = pb;
                vertices[k].normal = n;
                vertices[k].tex0 = tex;

                k++;
                AABB.CheckForMaxMin(pb);

                right = segments[i].right[segments[i].nSurf / 2, 0];
                right.X = right.X / level.worldXSize * 255;
                right.Z = right.Z / level.worldZSize * 255;
                right.Y = right.Y / worldHeight * GameSetup.worldMapHeight;

                right.Normalize();

                // The second edge sits a fixed 0.8 map units along the rescaled right vector, so
                // the strip width does not follow the segment's real width.
                pb += 0.8f * right;

                tex.X = 1.0f;
                tex.Y = i / 10.0f;

                vertices[k].position = pb;
                vertices[k].normal = n;
                vertices[k].tex0 = tex;

                k++;
                AABB.CheckForMaxMin(pb);
            }

            // The loop above only emits each segment's first row, so the closing pair comes from
            // row nZ - 1 of segment nn = nSegments - 2. This needs at least two segments.
            int nn = nSegments - 2;
            pa = segments[nn].vertPos[segments[nn].nSurf / 2, segments[nn].nZ - 1];

			wpos = level.worldPos;
	        wpos.X -= 255f / GameSetup.worldMapSizeFactor / 2;
		    wpos.Z -= 255f / GameSetup.worldMapSizeFactor / 2;
            
			pb.X = wpos.X + pa.X / level.worldXSize * 255f / GameSetup.worldMapSizeFactor;
            pb.Z = wpos.Z + pa.Z / level.worldZSize * 255f / GameSetup.worldMapSizeFactor;
            pb.Y = pa.Y / worldHeight * GameSetup.worldMapHeight;

            n = segments[nn].vertNorm[segments[nn].nSurf / 2, segments[nn].nZ - 1];
            n.X = n.X / level.worldXSize * 255;
            n.Z = n.Z / level.worldZSize * 255;
            n.Y = n.Y / worldHeight * GameSetup.worldMapHeight;
            n.Normalize();

            tex.X = 0.0f;
            tex.Y = (nn + 1) / 10.0f;

            vertices[k].position = pb;
            vertices[k].normal = n;
            vertices[k].tex0 = tex;

            k++;
            AABB.CheckForMaxMin(pb);

            right = segments[nn].right[segments[nn].nSurf / 2, segments[nn].nZ - 1];
            right.X = right.X / level.worldXSize * 255;
            right.Z = right.Z / level.worldZSize * 255;
            right.Y = right.Y / worldHeight * GameSetup.worldMapHeight;
            right.Normalize();

            pb += 0.8f * right;

            tex.X = 1.0f;
            tex.Y = (nn + 1) / 10.0f;

            vertices[k].position = pb;
            vertices[k].normal = n;
            vertices[k].tex0 = tex;

            k++;
            AABB.CheckForMaxMin(pb);

            vertexBuffer.Unlock();

            // Quad i joins rows i and i + 1 as the triangles (2i, 2i+2, 2i+1) and (2i+2, 2i+3,
            // 2i+1); for i = 0 that is 0,2,1 and 2,3,1. Indices are written as Int16, so vertex
            // numbers must stay within its range.
            GraphicsStream stm = indexBuffer.Lock(0, 0, 0);

            for (int i = 0; i < nSegments - 1; i++)
            {
                stm.Write((Int16)(i * 2));
                stm.Write((Int16)((i + 1) * 2));
                stm.Write((Int16)(1 + i * 2));

                stm.Write((Int16)((i + 1) * 2));
                stm.Write((Int16)(1 + (i + 1) * 2));
                stm.Write((Int16)(1 + i * 2));
            }

            indexBuffer.Unlock();

            // Moves the level itself vertically, so callers see level.worldPos.Y changed after the
            // fill.
            level.worldPos.Y = heightOffset;
		}

		//
		// The coaster should be located at the same worldPos as the staticShadow for 
		// the corresponding world. It is drawn as part of the scene. NOT as part of the level/world at hand.
		//
		public void FillVertexBufferWorldCoords(Level level,Level l0)
		{
			// Builds the same strip in world units instead of map units. It takes the full surface
			// edges (columns 0 and nSurf) of each segment's first row, adds a translation derived
			// from how far this level's worldPos lies from l0's, and keeps Y unchanged. The index
			// layout is identical to FillVertexBuffer.
			UserVertexFormats.PNTvertex[] vertices = (UserVertexFormats.PNTvertex[])vertexBuffer.Lock(0, 0);

			Vector3 pa = new Vector3();
			Vector3 wpos = new Vector3();
			Vector3 n = new Vector3();
			Vector2 tex = new Vector2();

			float worldHeight= GameSetup.GetWorldHeight(level.worldXSize);
			AABB = new AxisAlignedBoundingBox();
			int k = 0;
			for (int i = 0; i < nSegments - 1; i++)
			{
				pa = segments[i].vertPos[0, 0];
				// The worldPos difference is divided by 255 and multiplied by world size and
				// worldMapSizeFactor. For example, a difference of 51 in X gives 0.2 × worldXSize
				// × worldMapSizeFactor. The value is the same for every vertex and is recomputed
				// each time.
				wpos.X = (level.worldPos.X - l0.worldPos.X)/255 * GameSetup.worldXSize * GameSetup.worldMapSizeFactor;
				wpos.Z = (level.worldPos.Z - l0.worldPos.Z)/255 * GameSetup.worldZSize * GameSetup.worldMapSizeFactor;
				wpos.Y = 0;
				n = segments[i].vertNorm[segments[i].nSurf / 2, 0];
				tex.X = 0.0f;
				tex.Y = i / 10.0f;
				vertices[k].position = pa+wpos;
				vertices[k].normal = n;
				vertices[k].tex0 = tex;
				k++;
				AABB.CheckForMaxMin(pa+wpos);

				pa = segments[i].vertPos[segments[i].nSurf, 0];
				wpos.X = (level.worldPos.X - l0.worldPos.X)/255 * GameSetup.worldXSize * GameSetup.worldMapSizeFactor;
				wpos.Z = (level.worldPos.Z - l0.worldPos.Z)/255 * GameSetup.worldZSize * GameSetup.worldMapSizeFactor;
				wpos.Y = 0;
				n = segments[i].vertNorm[segments[i].nSurf / 2, 0];
				tex.X = 1.0f;
				tex.Y = i / 10.0f;
				vertices[k].position = pa+wpos;
				vertices[k].normal = n;
				vertices[k].tex0 = tex;

				k++;
				AABB.CheckForMaxMin(pa+wpos);
			}

			int nn = nSegments - 2;
			pa = segments[nn].vertPos[0, segments[nn].nZ - 1];
			wpos.X = (level.worldPos.X - l0.worldPos.X)/255 * GameSetup.worldXSize * GameSetup.worldMapSizeFactor;
			wpos.Z = (level.worldPos.Z - l0.worldPos.Z)/255 * GameSetup.worldZSize * GameSetup.worldMapSizeFactor;
			wpos.Y = 0;

			n = segments[nn].vertNorm[segments[nn].nSurf / 2, 0];
			tex.X = 0.0f;
			// As in FillVertexBuffer, the closing pair is the far end (nZ-1) of segment nn.
			tex.Y = (nn + 1) / 10.0f;
			vertices[k].position = pa+wpos;
			vertices[k].normal = n;
			vertices[k].tex0 = tex;

			k++;
			AABB.CheckForMaxMin(pa+wpos);

			pa = segments[nn].vertPos[segments[nn].nSurf, segments[nn].nZ - 1];
			wpos.X = (level.worldPos.X - l0.worldPos.X)/255 * GameSetup.worldXSize * GameSetup.worldMapSizeFactor;
			wpos.Z = (level.worldPos.Z - l0.worldPos.Z)/255 * GameSetup.worldZSize * GameSetup.worldMapSizeFactor;
			wpos.Y = 0;
			n = segments[nn].vertNorm[segments[nn].nSurf / 2, 0];
			tex.X = 1.0f;
			tex.Y = (nn + 1) / 10.0f;

			vertices[k].position = pa+wpos;
			vertices[k].normal = n;
			vertices[k].tex0 = tex;

			k++;
			AABB.CheckForMaxMin(pa+wpos);

			vertexBuffer.Unlock();

			GraphicsStream stm = indexBuffer.Lock(0, 0, 0);

			for (int i = 0; i < nSegments - 1; i++)
			{
				stm.Write((Int16)(i * 2));
				stm.Write((Int16)((i + 1) * 2));
				stm.Write((Int16)(1 + i * 2));

				stm.Write((Int16)((i + 1) * 2));
				stm.Write((Int16)(1 + (i + 1) * 2));
				stm.Write((Int16)(1 + i * 2));
			}

			indexBuffer.Unlock();
		}

		/// <summary>
        /// Each frame settings for the coaster effect together with camera parameters
        /// </summary>
        public void UpdateEffectSmallCoaster(Camera camera,LightProperties light, Counter counter, ColorValue colv)
		{
			// colv replaces both the ambient and the diffuse material colour, so the caller tints
			// the whole strip; specular colour and power still come from the coaster's own
			// material.
			effect.SetValue("viewProj", camera.viewProj);
			effect.SetValue("eyePos", FMath.Vector3To4Pos(camera.pos));
			
			effect.SetValue("tex0",texture);

			effect.SetValue("aMaterial", colv);
			effect.SetValue("dMaterial", colv);
			effect.SetValue("sMaterial", material.SpecularColor);

			effect.SetValue("aLight", light.ambient);
			effect.SetValue("dLight", light.diffuse);
			effect.SetValue("sLight", light.specular);
			effect.SetValue("sLightPower", material.SpecularSharpness);

			effect.SetValue("lightVec", FMath.Vector3To4Vec(light.lightVec));
			effect.SetValue("fogColor",light.fogColor);
			effect.SetValue("fogStart",light.fogStart);
			effect.SetValue("fogRange",light.fogRange);
		}

		#region Find-methods (for local coordinates)
		/// <summary>
        /// Finds railings of the segments found in the ride data
        /// </summary>
		public Coaster.CoasterRailing[] FindRailings(Coaster.CoasterRideData ride)
        {
            // Collects the railings of the segments that FindSegment stored in ride.segmentNums.
            // temp holds two slots per found segment, and k counts the non-null railings written,
            // so it ends up as the result length.
            Coaster.CoasterRailing[] temp = new Coaster.CoasterRailing[ride.segsFound*2];
            int k=0;
            
            for(int n=0;n<ride.segsFound;n++)
            {
                if(railingsT[ride.segmentNums[n], 0] != null) temp[k++] = railingsT[ride.segmentNums[n], 0];
                if(railingsT[ride.segmentNums[n], 1] != null) temp[k++] = railingsT[ride.segmentNums[n], 1];
            }
            
            // The non-null entries fill temp from the front, so the compaction keeps their order:
            // for each found segment, side 0 and then side 1. segsFound = 0 yields an empty array,
            // not null.
            CoasterRailing[] ret = new CoasterRailing[k];
            int m=0;
            for(int n=0;n<temp.Length;n++)
            {
                if(temp[n] != null)
                {
                    ret[m++] = temp[n];
                }
            }
            return ret;            
		}

		/// <summary>
		/// Disposal of the entire coaster and all it's parts
		/// </summary>
		public override void Dispose()
		{
			// Disposes every segment, including the last unmeshed one, and every railing.
			// railingsT must already exist, because this method does not test the array itself for
			// null.
			base.Dispose();

			for (int i = 0; i < nSegments; i++)
			{
				segments[i].Dispose();
			}

			for (int i = 0; i < nSegments - 1; i++)
			{
				if (railingsT[i, 0] != null) railingsT[i, 0].Dispose();
				if (railingsT[i, 1] != null) railingsT[i, 1].Dispose();
			}
		}

		/// <summary>
		/// Finds segments whose bounding boxes are in possible contact with the ball.
		/// </summary>
		public Coaster.CoasterSegment[] FindSegment(Vector3 posObj, float radius, Coaster.CoasterRideData ride)
		{
            // Broad-phase test. Every meshed segment whose bounding box, widened by radius,
            // contains the ball is recorded in ride.segmentNums, and the matching segments are
            // returned. ride.segsFound is reset first, so results from the previous frame never
            // carry over.
            ride.segsFound = 0;
            CoasterSegment[] segs = null;

            // search for segments that impacts with posObj, and 
            // store them in ride-struct.
			for (int i=0;i<nSegments-1;i++)
			{
                // Indices are written from slot 0 upward without a bound check, so the number of
                // overlapping segments must stay below the length of ride.segmentNums (100 with
                // the default constructor).
                if (segments[i].AABB.IsWithinBox(posObj,radius))
				{
					ride.segmentNums[ride.segsFound] = i;
					ride.segsFound++;
				}
			}

            // return an array of segments the are in possible contact with the ball.
			if (ride.segsFound > 0)
			{
				// isOnCoaster here only means some bounding box overlaps the ball; the exact
				// surface contact is decided later by the segment's FindIndex.
				ride.isOnCoaster = true;

				segs = new CoasterSegment[ride.segsFound];

				for (int i = 0; i < ride.segsFound; i++)
				{
					segs[i] = segments[ride.segmentNums[i]];
				}
			}
			else
			{
				// With no candidates the method returns null, not an empty array, and puts -1 in
				// segmentNums[0] as a marker.
				ride.isOnCoaster = false;
				ride.segmentNums[0] = -1;
			}

			return segs;
		}
		#endregion

		#region Generate/Compute point-methods for the entire coaster
		/// <summary>
		/// Finds a random track
		/// </summary>
		public void GenerateRandomCoaster(GroundMap groundMap)
		{
			// Produces the segment control profiles without building meshes; CalcSegments must run
			// afterwards. In centre-point mode the segments lie on an outward spiral around the
			// world centre. Otherwise the track is a walk of fixed 100-unit steps, broken into
			// random curve and straight sections, which turns inward whenever it gets within 200
			// units of a world edge. Height either follows the ground or wanders between minHeight
			// and maxHeight.
			nZ = RandomCoasterData.nZ;
			nX = RandomCoasterData.nX;
			nSegments = RandomCoasterData.nSegments;
			Vector3 pos = new Vector3(0, 0, 0);
			float centerPointRadius = RandomCoasterData.centerPointRadius;
            float radiusIncreasePerSegment = RandomCoasterData.radiusIncreasePerSegment;
			float rad0 = RandomCoasterData.rad0;
			float radAngle0 = RandomCoasterData.radAngle0;
			float maxTilt = RandomCoasterData.maxTilt;
			bool followGround = RandomCoasterData.isFollowGround;
			bool useCenterPoint = RandomCoasterData.isUseCenterPoint;
			// Starting heading for the walk mode; centre-point mode computes its yaw from the
			// segment index instead.
			float yawAngle0 = FMath.PI;
			float yaw, roll;
			Vector3 startPosition = RandomCoasterData.startPosition;
			// Step length between consecutive segment positions in the walk mode.
			float L0 = 100;
			float heightAboveGround = RandomCoasterData.heightAboveGround;
			Vector3 worldCenter = new Vector3(GameSetup.worldXSize / 2, 0, GameSetup.worldZSize / 2);
			int numPerTurn = RandomCoasterData.numPerTurn;
			float maxHeight = RandomCoasterData.maxHeight;
			float minHeight = RandomCoasterData.minHeight;
			float descentPerSegment = RandomCoasterData.descentPerSegment;

			segments = new CoasterSegment[nSegments];

			// A new time-seeded Random, so two calls normally give different tracks.
			Random rand = new Random();

			// Limit to maximum height for first segment (the entire coaster if
			// it does NOT follow the ground)
			float prevyPos;
			// Both branches start the first segment from maxHeight.
			if (followGround) prevyPos = maxHeight;
			else prevyPos = maxHeight;

			if (useCenterPoint)
			{
				for (int i = 0; i < nSegments; i++)
				{
					// The spiral radius grows by a random amount up to radiusIncreasePerSegment
					// for every segment, so the track moves outward as it circles.
					centerPointRadius += (float)rand.NextDouble() * radiusIncreasePerSegment;

					rad0 = RandomCoasterData.rad0 * (1 - (float)rand.NextDouble() * 0.5f);
					radAngle0 = RandomCoasterData.radAngle0;

					// Roll is maxTilt times a value in [-0.3, 0.7), so positive roll is more
					// likely.
					roll = RandomCoasterData.maxTilt * ((float)rand.NextDouble() - 0.3f);

					bool isupbank = true;
					if (rand.NextDouble() < 0.0) isupbank = false;
					// Yaw advances by a full turn every numPerTurn segments, starting at 1.1π. For
					// example, with numPerTurn = 8, segment 4 gets yaw π + 1.1π.
					yaw = (float)i / numPerTurn * 2 * FMath.PI + FMath.PI * 1.1f;

					Vector3 v1;
					v1 = new Vector3(centerPointRadius, 0, 0);

					// The point (radius, 0, 0) is rotated by yaw about the vertical axis and then
					// moved to the world centre.
					Matrix mat = Matrix.RotationYawPitchRoll(yaw, 0, 0) * Matrix.Translation(worldCenter);

					pos = Vector3.TransformCoordinate(v1, mat);

					// Assign height now (so that segments are created with correct height)
					if (followGround)
					{
						float yPos = groundMap.Height(pos.X, pos.Z) + heightAboveGround;
						// Keeps the target at least 10 units above the water height.
						if (yPos < GameSetup.waterHeight + 10) yPos = GameSetup.waterHeight + 10;


						// Blends the ground target with the previous height at 1:3, but never
						// below the target. A rise therefore takes effect at once, while a drop is
						// spread over several segments. For example, prev 100 and target 60 gives
						// 70.
						pos.Y = (yPos * 1 + prevyPos * 3) / 4;
						if (pos.Y < yPos) pos.Y = yPos;

						prevyPos = pos.Y;
					}
					else
					{
						// Each step subtracts descentPerSegment times a factor in [0.7, 1.3). When
						// the height crosses minHeight the sign flips, so later steps climb;
						// crossing maxHeight flips it back, so the track bounces between the two
						// limits.
						prevyPos -= descentPerSegment * ((float)rand.NextDouble() * 0.6f + 0.7f);
						if (prevyPos < minHeight)
						{
							prevyPos = minHeight;
							descentPerSegment = -Math.Abs(descentPerSegment);
						}
						if (prevyPos > maxHeight)
						{
							prevyPos = maxHeight;
							descentPerSegment = Math.Abs(descentPerSegment);
						}

						pos.Y = prevyPos;
					}

					string name = "Coaster segment nbr:" + (i+1).ToString("N0");

					// The three random widths become cumulative fractions of the surface width,
					// laid out symmetrically as A0, A1, B0, A1, A0. For example, A0 = 0.2, A1 =
					// 0.3 and B0 = 0.5 give sum = 1.5 and boundaries 0.133, 0.333, 0.667 and
					// 0.867. CalcFullSegment multiplies these by nSurf to find column limits.
					float mixingA0 = Math.Min(0.5f, (float)rand.NextDouble());
					float mixingA1 = Math.Min(0.8f, (float)rand.NextDouble());
					float mixingB0 = Math.Max(0.3f, (float)rand.NextDouble());
					float sum = mixingA0 + mixingA1 + mixingB0 + mixingA1 + mixingA0;

					float scaleA0 = mixingA0 / sum;
					float scaleA1 = (mixingA0 + mixingA1) / sum;
					float scaleB0 = (mixingA0 + mixingA1 + mixingB0) / sum;
					float scaleB1 = (mixingA0 + mixingA1 + mixingB0 + mixingA1) / sum;

					segments[i] = new CoasterSegment(nX, nZ, yaw, roll, rad0, radAngle0, isupbank,
						scaleA0, scaleA1, scaleB0, scaleB1, pos, i, name);
				}
			}
			else
			{
				// settings for special parts of the randomCoasterData
				//
				int specialCounter = 3;

				// Section state for the walk. specialCounter counts the segments left in the
				// current section; a section ends once the counter drops below zero after a
				// segment, so a value of c covers c + 1 segments.
				bool showSpecSection = false;
				bool isCurve = false;
				bool isStraight = false;
				float radScale = 100;
				float smoothFact = 0;
				float angleStep = FMath.PI / 6;
				float yawPerQuarterTurn = 1;
				bool isStraightWithStart = false;
				bool isNearWall = false;

				// Follow GS to determine end-pos of first segment.
				pos = startPosition;

				// The first segment has a fixed heading and is always placed at startPosition.
				yaw = yawAngle0;
				rad0 = RandomCoasterData.rad0 * (1 - (float)rand.NextDouble() * 0.5f);
				radAngle0 = RandomCoasterData.radAngle0;
				maxTilt = RandomCoasterData.maxTilt * ((float)rand.NextDouble() - 0.3f);
				roll = maxTilt;

				bool isup = true;

				// Limit to maximum height (the entire coaster if it does NOT follow the ground)
				float yPos = groundMap.Height(pos.X, pos.Z) + heightAboveGround;
				// The first segment starts at least at maxHeight, or higher if the ground there
				// plus heightAboveGround is higher.
				pos.Y = Math.Max(yPos, prevyPos);
				if (pos.Y < GameSetup.waterHeight + 10) pos.Y = GameSetup.waterHeight + 10;

				string name0 = "First segment";

				// mixingA00 is always 0 and mixingA10 stays below 0.1, so almost the whole
				// first-segment surface falls in the B0 band; mixingB00 is forced into [0.5, 1).
				float mixingA00 = 0.0f * (float)rand.NextDouble();
				float mixingA10 = 0.1f * (float)rand.NextDouble();
				float mixingB00 = 1.0f * (float)rand.NextDouble();
				if (mixingB00 < 0.5f) mixingB00 = 0.5f;
				float sum0 = mixingA00 + mixingA10 + mixingB00 + mixingA10 + mixingA00;

				float scaleA00 = mixingA00 / sum0;
				float scaleA10 = (mixingA00 + mixingA10) / sum0;
				float scaleB00 = (mixingA00 + mixingA10 + mixingB00) / sum0;
				float scaleB10 = (mixingA00 + mixingA10 + mixingB00 + mixingA10) / sum0;

				segments[0] = new CoasterSegment(nX, nZ, yaw, roll, rad0, radAngle0, isup,
					scaleA00, scaleA10, scaleB00, scaleB10, pos, 0, name0);

				// Each pass first decides whether to start a new section, then turns by the
				// section's rule, steps 100 units along the new heading, sets the height and
				// creates the segment.
				for (int i = 1; i < nSegments; i++)
				{
                    // Distance from any world edge that triggers the forced turn.
                    float nearwallLimit = 200;

					//
					// specialCounter refers to the counter for the specialtest-settings
					//
					if (!isNearWall & (pos.X < nearwallLimit | pos.X > GameSetup.worldXSize - nearwallLimit |
						pos.Z < nearwallLimit | pos.Z > GameSetup.worldZSize - nearwallLimit))
					{
						showSpecSection = true;
						isCurve = true;
						isStraight = false;
						isNearWall = true;
						isStraightWithStart = true;

						Vector2 worldC = new Vector2(GameSetup.worldXSize / 2, GameSetup.worldZSize / 2);
						Vector2 ballP = new Vector2(pos.X, pos.Z);
						Vector2 center2Ball = worldC - ballP;
						float aCenter = FMath.AtanFull(center2Ball.X, center2Ball.Y);
						angleStep = FMath.PI / 4;
						float angle = yaw + FMath.PI / 2;
						// Keeps the comparison angle within 0..2π before it is compared with the
						// centre direction.
						if (angle > 2 * FMath.PI) angle -= (2 * FMath.PI);
						else if (angle < 0) angle += (2 * FMath.PI);

						// Angle between angle and Ball-Center 
						if (aCenter < angle)
						{
							// The number of steps is the gap between angle and yaw divided by
							// angleStep, truncated toward zero.
							specialCounter = (int)((angle - yaw) / angleStep);
							yawPerQuarterTurn = -1;
						}
						else
						{
							specialCounter = (int)((yaw - angle) / angleStep);
							yawPerQuarterTurn = 1;
						}

						radScale = 20;
						smoothFact = FMath.PI / 20;
					}

					if (!showSpecSection)
					{
						showSpecSection = true;
						// Curves or straights
						int curveStraightRnd = rand.Next(2);
						// Right after a forced wall curve, a straight with specialCounter = 4,
						// that is five segments, always follows.
						if (isStraightWithStart)
						{
							isStraightWithStart = false;
							isStraight = true;
							specialCounter = 4;
						}
						else
						{
							switch (curveStraightRnd)
							{
								// Curve: 4 to 9 segments, a turn per segment between π/8 and π/4,
								// a random direction, and a roll of smoothFact that grows with
								// radScale (5 to 25).
								case 0:
									isCurve = true;        // curved section
									specialCounter = rand.Next(6) + 3;
									radScale = (float)rand.NextDouble() * 20 + 5;
									if (rand.NextDouble() < 0.5) yawPerQuarterTurn = 1;
									else yawPerQuarterTurn = -1;

									angleStep = FMath.PI / ((float)rand.NextDouble() * 4 + 4);
									smoothFact = FMath.PI * ((float)rand.NextDouble() * radScale / 500);
									break;
								case 1:
									// Straight: usually two segments (counter 1), with small extra
									// chances of three, four or five.
									isStraight = true;        // straight section
									specialCounter = 1;
									if (rand.NextDouble() > 0.8f) specialCounter = 2;
									if (rand.NextDouble() > 0.95) specialCounter = 3;
									if (rand.NextDouble() > 0.99) specialCounter = 4;
									break;
							}
						}
					}
					// rad can also be negative !!!!
					rad0 = RandomCoasterData.rad0 * (1 - (float)rand.NextDouble() * 0.7f);
					// Profile radius and arc angle are each scaled by a random factor in (0.3, 1].
					radAngle0 = RandomCoasterData.radAngle0 * (1 - (float)rand.NextDouble() * 0.7f);

					// In 10% of segments the profile becomes a small, nearly closed arc: 1.8π at
					// one tenth of the base radius.
					if (rand.NextDouble() < 0.1)
					{
						radAngle0 = FMath.PI * 1.8f;
						rad0 = RandomCoasterData.rad0 * 0.1f;
					}
					// This random roll is kept on straights; curves overwrite it with
					// yawPerQuarterTurn * smoothFact.
					roll = RandomCoasterData.maxTilt * ((float)rand.NextDouble() - 0.5f);

					isup = true;
					// 5% of segments get an inverted profile; isup = false makes CalcSegment
					// mirror the profile's Y values.
					if (rand.NextDouble() < 0.05) isup = false;

					if (isStraight)
					{
						if (rand.NextDouble() < 0.0) isup = false;
					}

					if (isCurve == true)
					{
						float deltaAngle = yawPerQuarterTurn;
						deltaAngle *= angleStep;
						// The heading changes by ±angleStep per segment while a curve section is
						// active.
						yaw += deltaAngle;

						roll = yawPerQuarterTurn * smoothFact;
					}

					// Only the upper wrap is applied here, so yaw may go below zero; DetermineNZ
					// brings yaw into the range -π..π itself before comparing.
					if (yaw > 2 * FMath.PI) yaw -= 2 * FMath.PI;

					Vector3 v1;
					v1 = new Vector3(L0, 0, 0);

					// Rotating (L0, 0, 0) by yaw + π/2 gives a 100-unit step; every walk segment
					// lies exactly that far horizontally from the previous one.
					Matrix mat = Matrix.RotationYawPitchRoll(yaw + FMath.PI / 2, 0, 0);

					v1 = Vector3.TransformCoordinate(v1, mat);
					pos += v1;

					if (followGround)
					{
						yPos = groundMap.Height(pos.X, pos.Z) + heightAboveGround;

						// Force limit
						float yPos2 = (yPos * 1 + prevyPos * 4) / 5;
						// The drop per segment is limited to groundMap.maxHeight / 100, but the
						// height never falls below ground plus clearance. For example, prev 200, a
						// ground target of 100 and a map maxHeight of 1000 give a blend of 180,
						// raised to the floor of 190.
						if (yPos2 < prevyPos - groundMap.maxHeight / 100) yPos2 = prevyPos - groundMap.maxHeight / 100;

						pos.Y = Math.Max(yPos, yPos2);

						if (pos.Y < GameSetup.waterHeight + 10) pos.Y = GameSetup.waterHeight + 10;
						prevyPos = pos.Y;

					}
					else
					{
						prevyPos -= descentPerSegment * ((float)rand.NextDouble() * 0.6f + 0.7f);
						if (prevyPos < minHeight)
						{
							prevyPos = minHeight;
							descentPerSegment = -Math.Abs(descentPerSegment);
						}
						if (prevyPos > maxHeight)
						{
							prevyPos = maxHeight;
							descentPerSegment = Math.Abs(descentPerSegment);
						}

						pos.Y = prevyPos;


					}

					string name = "Coaster segment nbr:" + (i+1).ToString("N0");



					// Random mixing widths; mixingA0 is always zero here and mixingB0 is at least
					// 0.5 unless one of the overrides below replaces it.
					float mixingA0 = 0.0f * (float)rand.NextDouble();
					float mixingA1 = 0.4f * (float)rand.NextDouble() + 0.01f;
					float mixingB0 = 1.0f * (float)rand.NextDouble() + 0.1f;
					if (mixingB0 < 0.5f) mixingB0 = 0.5f;

					// Three independent 5% overrides follow; a later one can replace values set by
					// an earlier one.
					if (rand.NextDouble() < 0.05)
					{
						mixingA0 = 0.1f;
						mixingA1 = 0.4f;
						mixingB0 = 0.0f;
					}

					if (rand.NextDouble() < 0.05)
					{
						mixingB0 = 0.0f;
						mixingA1 = 1.0f;
					}

					if (rand.NextDouble() < 0.05)
					{
						mixingA0 = 0.0f;
						mixingA1 = 0.0f;
						mixingB0 = 1.0f;
					}

					float sum = mixingA0 + mixingA1 + mixingB0 + mixingA1 + mixingA0;

					float scaleA0 = mixingA0 / sum;
					float scaleA1 = (mixingA0 + mixingA1) / sum;
					float scaleB0 = (mixingA0 + mixingA1 + mixingB0) / sum;
					float scaleB1 = (mixingA0 + mixingA1 + mixingB0 + mixingA1) / sum;
					// Reports a boundary that is not a number, which would come from a zero sum,
					// but still creates the segment.
					if (float.IsNaN(scaleA0) | float.IsNaN(scaleA1) |
						float.IsNaN(scaleB0) | float.IsNaN(scaleB1))
						MessageBox.Show("isnan!");

					segments[i] = new CoasterSegment(nX, nZ, yaw, roll, rad0, radAngle0, isup,
						scaleA0, scaleA1, scaleB0, scaleB1, pos, i, name);
					// In the walk mode only segment 0 remains a starting point; the constructor
					// marks every segment as one, so in centre-point mode all of them stay
					// starting points.
					segments[i].isAStartingPoint = false;

					specialCounter--;
					if (specialCounter < 0)
					{
						showSpecSection = false;
						isStraight = false;
						isCurve = false;
						isNearWall = false;
					}
				}
			}
			// The flagged last segment never gets a main vertex buffer and is written to file
			// without its material block.
			segments[nSegments - 1].isLastSegment = true;
		}
		/// <summary>
		/// Builds every meshed segment from its neighbours. isChangeNZ first recomputes the
		/// subdivision counts. Segment 0 uses itself as the previous control, and segment
		/// nSegments-2 uses the last segment as both following controls. The loops touch
		/// segments[2] and segments[nSegments-3], so at least three segments are required.
		/// </summary>
		public void CalcSegments(bool isChangeNZ)
		{
			if (isChangeNZ)
			{
				// Segment 0 keeps its current nZ; only segments 1..nSegments-2 are subdivided from
				// slope and heading changes.
				for (int i = 1; i < nSegments - 2; i++)
				{
					segments[i].DetermineNZ(nZ, segments[i - 1], segments[i + 1], segments[i + 2]);
				}
				segments[nSegments - 2].DetermineNZ(nZ, segments[nSegments - 3], segments[nSegments - 1], segments[nSegments - 1]);

				// The total and the scaling below cover segments 1..nSegments-3, so segment
				// nSegments-2 keeps the count DetermineNZ gave it.
				nNz = 0;
				for (int i = 1; i < nSegments - 2; i++)
				{
					nNz += segments[i].nZ;
				}

				// Scale down the number of subsegements if above some maximum.
				if (nNz > RandomCoasterData.maxNz)
				{
					// Scales each count by the same ratio, with minNz as a floor. For example,
					// maxNz = 300 and nNz = 400 give f = 0.75, so a segment with nZ = 12 gets 9.
					float f = RandomCoasterData.maxNz / (float)nNz;
					for (int i = 1; i < nSegments - 2; i++)
					{
						int nz2 = (int)(f * segments[i].nZ);
						if (nz2 < RandomCoasterData.minNz) nz2 = RandomCoasterData.minNz;

						segments[i].nZ = nz2;
					}
				}
			}
			// Must run in ascending order, because CalcFullSegment rewrites the previous segment's
			// last-row forward vectors from its own row 1.
			segments[0].CalcFullSegment(segments[0], segments[1], segments[2]);

			for (int i = 1; i < nSegments - 2; i++)
			{
				segments[i].CalcFullSegment(segments[i - 1], segments[i + 1], segments[i + 2]);
			}

			segments[nSegments - 2].CalcFullSegment(segments[nSegments - 3], segments[nSegments - 1], segments[nSegments - 1]);

			CalcMiniSegments();
		}

		/// <summary>
		/// Builds the reduced meshes only when GameSetup.isUseMini is set; it needs vertPos,
		/// vertTex, vertMixing and vertNorm from CalcFullSegment.
		/// </summary>
		public void CalcMiniSegments()
		{
			if (GameSetup.isUseMini)
			{
				for (int i = 0; i < nSegments - 1; i++)
				{
					segments[i].CalcMiniSegment();
				}
			}
		}

		/// <summary>
		/// Calculate the entire railing on both (or one) sides.
		/// </summary>
		public void CalcRailings()
		{
			// Creates both railings for every meshed segment from the segment's current vertPos,
			// right and up arrays, so CalcSegments must already have run.
			railingsT = new Coaster.CoasterRailing[nSegments - 1, 2];
			for (int n = 0; n <= 1; n++)
			{
				for (int i = 0; i < nSegments - 1; i++)
				{
					railingsT[i, n] = new Coaster.CoasterRailing(segments[i], n);
				}
			}
		}

		/// <summary>
		/// Recalculate all settings related to coaster-railings
		/// </summary>
		public void ReCalcRailings(Microsoft.DirectX.Direct3D.Device device)
		{
			// Rebuilds geometry for existing railings only. The vertex buffer is disposed and
			// recreated because the segment's nZ, and with it the vertex count, may have changed.
			for (int i = 0; i < nSegments - 1; i++)
			{
				for (int n = 0; n <= 1; n++)
				{
					if (railingsT[i, n] != null)
					{
						railingsT[i,n].CalcRailing(segments[i], n);

						railingsT[i,n].DisposeVertexBuffer();
						railingsT[i,n].CreateVertexBuffer(device);
						railingsT[i,n].FillVertexBuffer();
					}
				}
			}
		}

		#endregion
 
		#region CreateVertexBuffer and effect methods
		/// <summary>
		/// Create railings on both sides of all segments
		/// </summary>
		public void CalcRandomRailings()
		{
			// Gives the same result as CalcRailings: both sides for every meshed segment.
			railingsT = new Coaster.CoasterRailing[nSegments-1,2];
			for(int i=0;i<nSegments - 1;i++)
			{
				railingsT[i, 0] = new Coaster.CoasterRailing(segments[i], 0);
				railingsT[i, 1] = new Coaster.CoasterRailing(segments[i], 1);
			}
		}

		/// <summary>
		/// Effect for draw simple coaster graphichs
		/// </summary>
		public void CreateSimpleCoasterEffect(Device dev)
		{
			effect = CommonTasks.CreateEffect(dev, effectFilename);
		}

		/// <summary>
		/// Create the effects for all of the segments
		/// </summary>
		public void CreateSegmentEffect(Device dev)
		{
			// One effect is compiled for segment 0 and shared by reference with segments
			// 1..nSegments-2. The last segment gets no main effect, but the editor effect is
			// shared across all nSegments. Each railing compiles its own effect.
			segments[0].CreateEffect(dev);
			for (int i = 1; i < nSegments - 1; i++)
			{
				segments[i].effect = segments[0].effect;
			}

			// Effect for editor "arrows"
			segments[0].effectStart = CommonTasks.CreateEffect(dev, segments[0].effectStartFilename);
			for (int i = 1; i < nSegments; i++)
			{
				segments[i].effectStart = segments[0].effectStart;
			}

			for (int i = 0; i < nSegments - 1; i++)
			{
				if (railingsT[i, 0] != null) railingsT[i, 0].CreateEffect(dev);
				if (railingsT[i, 1] != null) railingsT[i, 1].CreateEffect(dev);
			}
		}
		#endregion

		#region Vertex buffers generation and loading methods
		/// <summary>
		/// Load all textures for the entire coaster, possibly with mipmaps
		/// </summary>
		public void LoadTextures(Device dev)
		{
			// Skips the last segment, which has no texture settings when loaded from file.
			for (int i = 0; i < nSegments - 1; i++)
			{
				segments[i].LoadTexture(dev, true);
				if (railingsT[i, 0] != null) railingsT[i, 0].LoadTexture(dev, true);
				if (railingsT[i, 1] != null) railingsT[i, 1].LoadTexture(dev, true);
			}
		}

		/// <summary>
		/// Create index- and vertex-buffers for the entire coaster. 
		/// This will not fill the buffers with data, that's done with the method FillSegmentsVertexBuffers
		/// </summary>
		public void CreateVertexBuffers(Device dev)
		{
			// CreateAllVertexBuffers skips the main buffer of the segment flagged as last but
			// still creates its editor-line buffer.
			for (int i = 0; i < nSegments; i++)
			{
				segments[i].CreateAllVertexBuffers(dev);
			}
			for (int i = 0; i < nSegments - 1; i++)
			{
				if (railingsT[i, 0] != null) railingsT[i, 0].CreateVertexBuffer(dev);
				if (railingsT[i, 1] != null) railingsT[i, 1].CreateVertexBuffer(dev);
			}

			// Mini buffer sizes come from CalcMiniSegment, so CalcMiniSegments must have run
			// first.
			if (GameSetup.isUseMini)
			{
				for (int i = 0; i < nSegments - 1; i++)
				{
					segments[i].CreateMiniVertexBuffer(dev);
				}
			}
		}

		/// <summary>
		/// Fill vertex- and index-buffers with data
		/// </summary>
		public void FillSegmentsVertexBuffers(bool isEditorMode)
		{
			// Every buffer filled here must already exist from CreateVertexBuffers.
			for (int i = 0; i < nSegments - 1; i++)
			{
				segments[i].FillVertexBuffer();
			}

			// Misc buffers such as arrows, line to water, etc all drawn with lines.
			if (isEditorMode)
			{
				// Editor line buffers are filled only in editor mode, for all nSegments segments.
				for (int i = 0; i < nSegments; i++)
				{
					segments[i].FillVertexBufferStart();
				}
			}

			if (GameSetup.isUseMini)
			{
				for (int i = 0; i < nSegments - 1; i++)
				{
					segments[i].FillMiniVertexBuffer();
				}
			}

			for (int i = 0; i < nSegments - 1; i++)
			{
				if (railingsT[i, 0] != null) railingsT[i, 0].FillVertexBuffer();
				if (railingsT[i, 1] != null) railingsT[i, 1].FillVertexBuffer();
			}
		}
		#endregion

		#region All drawing methods
		/// <summary>
		/// Draw transparent segments, for example for lava
		/// </summary>
		public void DrawTransparentSegments(Device dev, Camera camera, LightProperties light, Counter counter)
		{
			// Draws only segments flagged transparent. It walks the sorted order backwards, so the
			// farthest segment is drawn first. With GameSetup.isUseMini set, a segment's own
			// isUseMini flag picks the reduced mesh.
			if (sortedSegmentInd == null) sortedSegmentInd = new int[0];
			if (sortedSegmentInd.Length != nSegments - 1)
			{
				sortedSegmentInd = new int[nSegments - 1];
				for (int i = 0; i < nSegments - 1; i++) sortedSegmentInd[i] = i;
			}

			for (int i = nSegments - 2; i >= 0; i--)
			{
				int i2 = sortedSegmentInd[i];

				if (segments[i2].isTransparent)
				{
					segments[i2].UpdateEffect(camera, light, counter);
					segments[i2].effect.CommitChanges();

					if (GameSetup.isUseMini)
					{
						if (segments[i2].isUseMini)
						{
							segments[i2].DrawMiniPrimitives(dev, counter);
						}
						else
						{
							segments[i2].DrawPrimitives(dev, counter);
						}
					}
					else
					{
						segments[i2].DrawPrimitives(dev, counter);
					}
				}
			}
		}

		/// <summary>
		/// Draw opaque segments together with railings
		/// </summary>
		public void DrawOpaqueSegments(Device dev, Camera camera, LightProperties light, Counter counter)
		{
			// Draws railings first, then the non-transparent segments nearest-first.
			for (int i = 0; i < nSegments - 1; i++)
			{
				if (railingsT[i, 0] != null)
				{
					railingsT[i, 0].UpdateEffect(camera, light, counter);
					railingsT[i, 0].effect.CommitChanges();

					railingsT[i, 0].DrawPrimitives(dev, counter);
				}
				if (railingsT[i, 1] != null)
				{
					railingsT[i, 1].UpdateEffect(camera, light, counter);
					railingsT[i, 1].effect.CommitChanges();

					railingsT[i, 1].DrawPrimitives(dev, counter);
				}
			}

			if (sortedSegmentInd == null) sortedSegmentInd = new int[0];
			if (sortedSegmentInd.Length != nSegments - 1)
			{
				sortedSegmentInd = new int[nSegments - 1];
				for (int i = 0; i < nSegments - 1; i++) sortedSegmentInd[i] = i;
			}

			for (int i = 0; i < nSegments - 1; i++)
			{
				int i2 = sortedSegmentInd[i];

				if (!segments[i2].isTransparent)
				{
					segments[i2].UpdateEffect(camera, light, counter);
					segments[i2].effect.CommitChanges();

					if (GameSetup.isUseMini)
					{
						if (segments[i2].isUseMini)
						{
							segments[i2].DrawMiniPrimitives(dev, counter);
						}
						else
						{
							segments[i2].DrawPrimitives(dev, counter);
						}
					}
					else
					{
						segments[i2].DrawPrimitives(dev, counter);
					}
				}
			}
		}

		/// <summary>
		/// Draw segments and railings
		/// </summary>
		/// <param name="dev"></param>
		/// <param name="camera"></param>
		/// <param name="light"></param>
		/// <param name="counter"></param>
		public void DrawSegments(Device dev, Camera camera, LightProperties light, Counter counter)
		{
			// Same as DrawOpaqueSegments, but draws every segment whatever its transparency flag.
			for (int i = 0; i < nSegments - 1; i++)
			{
				if (railingsT[i, 0] != null)
				{
					railingsT[i, 0].UpdateEffect(camera, light, counter);
					railingsT[i, 0].effect.CommitChanges();

					railingsT[i, 0].DrawPrimitives(dev, counter);
				}
				if (railingsT[i, 1] != null)
				{
					railingsT[i, 1].UpdateEffect(camera, light, counter);
					railingsT[i, 1].effect.CommitChanges();

					railingsT[i, 1].DrawPrimitives(dev, counter);
				}
			}

			if (sortedSegmentInd == null) sortedSegmentInd = new int[0];
			if (sortedSegmentInd.Length != nSegments - 1)
			{
				sortedSegmentInd = new int[nSegments - 1];
				for (int i = 0; i < nSegments - 1; i++) sortedSegmentInd[i] = i;
			}

			for (int i = 0; i < nSegments - 1; i++)
			{
				int i2 = sortedSegmentInd[i];

				segments[i2].UpdateEffect(camera, light, counter);
				segments[i2].effect.CommitChanges();

				if (GameSetup.isUseMini)
				{
					if (segments[i2].isUseMini)
					{
						segments[i2].DrawMiniPrimitives(dev, counter);
					}
					else
					{
						segments[i2].DrawPrimitives(dev, counter);
					}
				}
				else
				{
					segments[i2].DrawPrimitives(dev, counter);
				}
			}
		}

		/// <summary>
		/// Draw segments when in editor-mode
		/// </summary>
		public void DrawEditorSegments(int currentSegment, Device dev, Camera camera, LightProperties light, Counter counter)
		{
			// Covers all nSegments, including the last; only the segment at currentSegment gets
			// the blended highlight colour.
			for (int i = 0; i < nSegments; i++)
			{
				segments[i].UpdateEffectStart(i == currentSegment,camera, light, counter);
				segments[i].effectStart.CommitChanges();
				segments[i].DrawStartPrimitives(dev, counter);
			}
		}
		#endregion

		#region Sorting and view-dependent methods
		/// <summary>
		/// Sorts segments in accordance to their distance to the camera for effective rendering
		/// </summary>
		public void SortSegments(Camera camera)
		{
			// Measures each segment's distance from the centre of its bounding box to the camera.
			// It then bubble-sorts the index array, repeating passes until one pass makes no swap.
			// Because it starts from the previous order, an unchanged view needs just one pass.
			// For example, distances [5, 3, 9] with order [0, 1, 2] become [1, 0, 2] after the
			// first pass.
			if (distToCameraArray == null) distToCameraArray = new float[nSegments - 1];
			else if (distToCameraArray.Length != nSegments - 1) distToCameraArray = new float[nSegments - 1];

			if (sortedSegmentInd == null) sortedSegmentInd = new int[0];
			if (sortedSegmentInd.Length != nSegments - 1)
			{
				sortedSegmentInd = new int[nSegments - 1];
				for (int i = 0; i < nSegments - 1; i++)
				{
					sortedSegmentInd[i] = i;
				}
			}

			for (int i = 0; i < nSegments - 1; i++)
			{
				int i2 = sortedSegmentInd[i];
				distToCameraArray[i2] = (segments[i2].AABB.centerPt - camera.pos).Length();
			}

			bool noSwaps = false;
			while (!noSwaps)
			{
				noSwaps = true;
				for (int i = 1; i < nSegments - 1; i++)
				{
					int a = sortedSegmentInd[i - 1];
					int b = sortedSegmentInd[i];

					if (distToCameraArray[a] > distToCameraArray[b])
					{
						sortedSegmentInd[i - 1] = b;
						sortedSegmentInd[i] = a;
						noSwaps = false;
					}
				}
			}
		}

		/// <summary>
		/// Checks wether segments and railings are visible.
		/// </summary>
		public void CheckSegmentVisibility(Camera camera)
		{
			// Visibility flags set here are read by DrawMiniPrimitives and by the base draw code.
			for (int i = 0; i < nSegments - 1; i++)
			{
				segments[i].CheckVisibility(camera);
				if (railingsT[i, 0] != null) railingsT[i, 0].CheckVisibility(camera);
				if (railingsT[i, 1] != null) railingsT[i, 1].CheckVisibility(camera);
			}
		}
		#endregion

		#region Load and Save methods
		/// <summary>
		/// Load coaster from compact binary file.
		/// </summary>
		public bool LoadFromFile(string filename)
		{
			// If the named file cannot be opened, the method opens the bundled coaster file
			// instead. It shows the original error and returns false only when that fails too.
			FileStream fin = null;
			try
			{
				fin = new FileStream(filename, FileMode.Open, FileAccess.Read);
			}
			catch (Exception e)
			{
				// Trying to load included coaster instead.
				bool issucc = true;
				// this.filename is still taken from the requested name below, even when the
				// bundled file is the one read.
				try
				{
					fin = new FileStream(GameSetup.executablePath + "/" + GameSetup.coasterPath + "/c090909.coaster", FileMode.Open, FileAccess.Read);
				}
				catch (Exception)
				{
					issucc = false;
				}

				if (!issucc)
				{
					MessageBox.Show("Unable to read coaster.\n" + e.Message);
					return false;
				}
			}

			// Resolve file name (with overrideing)
			char[] spliter = {'/','\\'};
			// Keeps only the last path component.
			string[] s = filename.Split(spliter);
			this.filename = s[s.Length-1];

			BinaryReader r = new BinaryReader(fin);
			try
			{
				// Read overall coaster parameters.
				nZ = r.ReadInt32();
				// With the nZ read just above, the header is five Int32 values in the order
				// SaveToFile writes them.
				nX = r.ReadInt32();
				maxNzTot = r.ReadInt32();
				nSegments = r.ReadInt32();
				nRailings = r.ReadInt32();

				// Read segments
				segments = new Coaster.CoasterSegment[nSegments];
				// Each segment reads its own record; meshes are built only by CalcSegments(false),
				// which keeps the stored nZ values.
				for (int i = 0; i < nSegments; i++)
				{
					segments[i] = new Coaster.CoasterSegment(r);
				}
				isLoadedSegments = true;

				// re-calc based on loaded stuff.
				CalcSegments(false);

				// Load railings, recall, Calc needs data for all segments!! (when using AABB for adjacent segments)
				railingsT = new Coaster.CoasterRailing[nSegments - 1, 2];

				// For each meshed segment, side 0 then side 1: a null marker and, if present, a
				// railing record. CalcRailing then rebuilds the geometry and assigns its fixed
				// dimensions and material again, so of the railing record only textureFilename
				// stays in effect.
				for (int i = 0; i < nSegments - 1; i++)
				{
					for (int j = 0; j <= 1; j++)
					{
						bool excist = !CommonTasks.ReadIsANullFromBinary(r);
						if (excist)
						{
							railingsT[i, j] = new Coaster.CoasterRailing(r);
							railingsT[i, j].CalcRailing(segments[i], j);
						}
						else
						{
							railingsT[i, j] = null;
						}
					}
				}
				isLoadedRailings = true;
			}
			catch (EndOfStreamException e)
			{
				// Only a short file is caught here; the method then closes both streams and
				// returns false.
				MessageBox.Show("Unable to read file: " + e.Message);
				r.Close();
				fin.Close();
				return false;
			}

			r.Close();
			fin.Close();

			return true;
		}

		/// <summary>
		/// Save coaster to file compactly.
		/// </summary>
		public void SaveToFile(string filename)
		{
			// The existing file is deleted because FileMode.CreateNew would otherwise fail.
			if (File.Exists(filename))
			{
				File.Delete(filename);
			}

			FileStream fout;
			try
			{
				fout = new FileStream(filename, FileMode.CreateNew);
			}
			catch (Exception e)
			{
				MessageBox.Show("Error while trying to create file: " + e.Message + "\nUnable to save coaster");
				return;
			}

			BinaryWriter w = new BinaryWriter(fout);

			// The write order here must match LoadFromFile and the segment and railing readers
			// field for field.
			w.Write(nZ);
			w.Write(nX);
			w.Write(maxNzTot);
			w.Write(nSegments);
			// The fifth header value is (nSegments - 1) * 2, the number of railing slots, not the
			// count of railings present.
			w.Write((nSegments - 1) * 2);

			for (int i = 0; i < nSegments; i++)
			{
				segments[i].WriteToFile(w);
			}

			// Each slot writes a null marker, and a record only when a railing exists, mirroring
			// the reader.
			for (int i = 0; i < nSegments - 1; i++)
			{
				if (railingsT[i, 0] == null)
				{
					CommonTasks.WriteIsANullToBinary(w);
				}
				else
				{
					CommonTasks.WriteIsNotANullToBinary(w);
					railingsT[i, 0].WriteToFile(w);
				}
				if (railingsT[i, 1] == null)
				{
					CommonTasks.WriteIsANullToBinary(w);
				}
				else
				{
					CommonTasks.WriteIsNotANullToBinary(w);
					railingsT[i, 1].WriteToFile(w);
				}
			}

			w.Close();
			fout.Close();

			// Resolve filename, if there's overrideing we need to update filename
			char[] spliter = {'/','\\'};
			// Keeps only the last path component, as LoadFromFile does.
			string[] s = filename.Split(spliter);
			this.filename = s[s.Length-1];

        }

		/// <summary>
		/// Disposes all of the buffers related to vertex-buffers
		/// </summary>
		public void DisposeAllVertexBuffer()
		{
			// Disposes the coaster strip, every segment's buffers, and every railing buffer.
			DisposeVertexBuffer();
			for (int i = 0; i < nSegments; i++)
			{
				segments[i].DisposeAllVertexBuffers();
			}
			for (int i = 0; i < nSegments - 1; i++)
			{
				if (railingsT[i, 0] != null) railingsT[i, 0].DisposeVertexBuffer();
				if (railingsT[i, 1] != null) railingsT[i, 1].DisposeVertexBuffer();
			}
		}
		#endregion

		#region CoasterRideData class
		/// <summary>
		/// Holds the settings about the location of the ball relative to the coaster. These are continously modified because of 
		/// physical and graphical interactions between ball, coaster and environment.
		/// </summary>
		public class CoasterRideData
		{
			/// <summary>
			/// Contact state shared between FindSegment, FindIndex, CalcOrientationVector and the
			/// railing impact test.
			/// </summary>
			public int lastSegmentNumVisited;
			public int lastStartingPointVisitied;

			public bool isWrongDirection;                     //a flag that is true if the ball is moving in the wrong direction along the coaster
			/// <summary>
			/// Candidate segment indices from FindSegment; only the first segsFound entries are
			/// valid.
			/// </summary>
			public int[] segmentNums;
			public int segmentNum;				// dynamic. The number of the current segment that the ball is traversing			
			public int segsFound;				// dynamic. The number of possible segments which might impact with the ball, exact impact surface is determined in method CheckForImpact			
			public bool isOnCoaster;			// dynamic			
			public bool isOnSurface;
			public int closestX;				// dynamic
			public int closestZ;				// dynamic
			public int triangleNum;				// dynamic
			public int[] ix;					// dynamic
			public int[] iz;					// dynamic
			public bool isJumping = false;		// dynamic

			public Plane coasterPlane;			// dynamic
			public float distToCoaster;			// dynamic
			public bool isOnRailingPlane;		// dynamic
			public bool isOnRailingPoint;		// dynamic
			public int railingSideNbr;			// dynamic
			public int railingPointNbr;			// dynamic
			public Plane railingPlane;			// dynamic
			public Vector3 railingPoint;		// dynamic
			public Vector3 railingAlongDir;		// dynamic
			public float distToRailing;			// dynamic
			public Vector3 coasterOrientationForward;	// dynamic
			public Vector3 coasterOrientationRight;		// dynamic
			public Vector3 coasterOrientationUp;		// dynamic
			public Vector3 coasterMidForward;			// dynamic
			public Vector3 coasterMidRight;				// dynamic
			public Vector3 coasterMidUp;				// dynamic
			public float xf;					// dynamic
			public float zf;					// dynamic
			public float U;						// dynamic
			public float V;						// dynamic
			public float mixing;				// dynamic

			public float distToLava;

			public int surfaceMaterialType;

			/// <summary>
			/// The log file is static, so one log is shared by every instance.
			/// </summary>
			public static StreamWriter logFile;
			public static bool isLogFileOpen = false;

			public CoasterRideData()
			{
                // Fixes the capacity for FindSegment's candidate list.
                segmentNums = new int[100];
			}

			/// <summary>
			/// Copies field by field. The arrays ix, iz and segmentNums are shared with the source
			/// rather than duplicated, so later writes through either object show in both.
			/// distToLava and surfaceMaterialType are not copied.
			/// </summary>
			public CoasterRideData(CoasterRideData ride)
			{
				closestX = ride.closestX;
				closestZ = ride.closestZ;
				coasterMidForward = ride.coasterMidForward;
				coasterMidRight = ride.coasterMidRight;
				coasterMidUp = ride.coasterMidUp;
				coasterOrientationForward = ride.coasterOrientationForward;
				coasterOrientationRight = ride.coasterOrientationRight;
				coasterOrientationUp = ride.coasterOrientationUp;
				coasterPlane = ride.coasterPlane;
				distToCoaster = ride.distToCoaster;
				distToRailing = ride.distToRailing;
				isJumping = ride.isJumping;
				isOnCoaster = ride.isOnCoaster;
				isOnRailingPlane = ride.isOnRailingPlane;
				isOnRailingPoint = ride.isOnRailingPoint;
				isOnSurface = ride.isOnSurface;
				isWrongDirection = ride.isWrongDirection;
				ix = ride.ix;
				iz = ride.iz;
				lastSegmentNumVisited = ride.lastSegmentNumVisited;
				lastStartingPointVisitied = ride.lastStartingPointVisitied;
				mixing = ride.mixing;
				railingAlongDir = ride.railingAlongDir;
				railingPlane = ride.railingPlane;
				railingPoint = ride.railingPoint;
				railingPointNbr = ride.railingPointNbr;
				railingSideNbr = ride.railingSideNbr;
				segmentNums = ride.segmentNums;
				segmentNum = ride.segmentNum;
				segsFound = ride.segsFound;
				triangleNum = ride.triangleNum;
				U = ride.U;
				V = ride.V;
				xf = ride.xf;
				zf = ride.zf;
				
			}

			/// <summary>
			/// Linear search over the first segsFound candidates only.
			/// </summary>
			public bool IsInSegmentAABB(int segNum)
			{
				for (int n = 0; n < segsFound; n++)
				{
					if (segmentNums[n] == segNum) return true;
				}

				return false;
			}

            public static void CreateLogFile()
            {
                string fileName = GameSetup.executablePath + "/ridedataLog.txt";
                // An existing log is deleted first; only an IOException from the delete or the
                // create is caught.
                if (File.Exists(fileName))
                {
                    try
                    {
                        File.Delete(fileName);
                    }
                    catch (IOException e)
                    {
                        MessageBox.Show("Unable to delete existing log file.\n" + e.Message);
                    }
                }
                try
                {
                    logFile = File.CreateText(fileName);
                    logFile.WriteLine("Logfile for ball's ride-data");
                    isLogFileOpen = true;
                }
                catch (IOException e)
                {
                    isLogFileOpen = false;
                    MessageBox.Show("Unable to create log-file.\n" + e.Message);
                }
            }
            /// <summary>
            /// Clears the flag even when no log was open, so later writes stay no-ops.
            /// </summary>
            public static void CloseLogFile()
            {
                if (isLogFileOpen)
                {
                    logFile.Close();
                }
                isLogFileOpen = false;
            }
            public static void WriteLogFile(string text)
            {
                if (isLogFileOpen)
                {
                    logFile.WriteLine(text);
                }
            }
            /// <summary>
            /// Writes the text line, then a summary line for time, contact flags and segment
            /// numbers.
            /// </summary>
            public static void WriteLogFile(string text, CoasterRideData ride, PlayerBall ball, Counter counter)
            {
                if (isLogFileOpen)
                {
                    logFile.WriteLine(text);
                    WriteLogFile(ride, ball, counter);
                }
            }
            public static void WriteLogFile(CoasterRideData ride, PlayerBall ball, Counter counter)
            {
                if (isLogFileOpen)
                {
                    string text = "";                
                    text = "t=" + counter.timeSecs.ToString("N3");
                    text += " isOnCoaster:" + ride.isOnCoaster;
                    text += " isOnSurface:" + ride.isOnSurface;
                    text += " segNum0:" + ride.segmentNum;
                    text += " lastSegVisited:" + ride.lastSegmentNumVisited;
                    logFile.WriteLine(text);
                }
            }
        }
		#endregion

		#region CoasterRailing class
		/// <summary>
		/// Helper class for all railings on coaster
		/// </summary>
		public class CoasterRailing : GenericSceneObject
		{
			/// <summary>
			/// Railing geometry for one side of one segment. The cross-section is a closed loop of
			/// five points, which are the four corners of a rectangle plus a repeat of the first,
			/// so the texture's u coordinate can run from 0 to 1 around it.
			/// </summary>
			public int segmentIndexNum;
			public int leftRightIndexNum;

			/// <summary>
			/// Offset and size of the rectangle relative to the segment edge; CalcRailing sets them
			/// to fixed values.
			/// </summary>
			public float heightAbove;
			public float height;
			public float width;
			public float offset;

			public int nZ;
			public int nX;

            /// <summary>
            /// vertPos[row, k]: row 0..4 around the cross-section, k along the segment's nZ rows.
            /// </summary>
            public Vector3[,] vertPos;     // Node positions
            public Vector3[,] vertNorm;    // Segment normal
            public Vector2[,] vertTex;     // Texture coordinates
            public short[] indices;

            /// <summary>
            /// vertPlane[face, k, triangle]; face f lies between cross-section rows f and f + 1.
            /// </summary>
            public Plane[,,] vertPlane;

            /// <summary>
            /// rcs[k] maps a world point into coordinates for sub-segment k. X runs across the
            /// railing width, Y up its height and Z along its length, with corner 0 at the origin.
            /// </summary>
            public Matrix[] rcs;            // From global coordinates to internal-subsegment coordinates
			public float[] subSegLength;
            #region CoasterRailing methods
			/// <summary>
			/// Read rail from file
			/// </summary>
			public CoasterRailing(BinaryReader r)
			{
				// Reads only parameters, texture name and material; vertex data is built
				// afterwards by CalcRailing.
				segmentIndexNum = r.ReadInt32();
				leftRightIndexNum = r.ReadInt32();
				heightAbove = r.ReadSingle();
				height = r.ReadSingle();
				width = r.ReadSingle();
				offset = r.ReadSingle();

				textureFilename = r.ReadString();

				material = CommonTasks.MaterialFromBinary(r);
			}

			/// <summary>
			/// Calculate rail-positions etc.
			/// </summary>
			public CoasterRailing(Coaster.CoasterSegment segment, int leftRightIndexNum)
			{
				// Geometry is built first; the texture name is set afterwards because CalcRailing
				// does not touch it.
				CalcRailing(segment,leftRightIndexNum);
				textureFilename = "coaster/railingyellowblack2.png";
			}

			/// <summary>
			/// Calculations for rail.
			/// </summary>
			public void CalcRailing(Coaster.CoasterSegment segment, int leftRightIndexNum)
			{
				// Usable railing settings
				nZ = segment.nZ;
				// Fixed cross-section values. With offset -0.1 and width 0.5 the rectangle spans
				// -0.1..0.4 along the right vector; with heightAbove 0.1 and height 0.5 it spans
				// 0.1..0.6 along up.
				nX = 5;
				heightAbove = 0.1f;
				height = 0.5f;
				width = 0.5f;
				offset = -0.1f;

				segmentIndexNum = segment.num;
				this.leftRightIndexNum = leftRightIndexNum;

				vertPos = new Vector3[nX, nZ];
				vertNorm = new Vector3[nX, nZ];
				vertTex = new Vector2[nX, nZ];
                // Two triangles per face per sub-segment; for example nZ = 10 gives 9 × 6 × 4 =
                // 216 indices.
                indices = new short[(nZ - 1) * 6 * (nX - 1)];
                vertPlane = new Plane[nX-1,nZ-1,2];

				// The left railing (0) follows the last surface point, and the right (1) follows
				// the first.
				int n;	// selects correct y,z-values, default for right side

				for (int i = 0; i < nZ; i++)
				{
					// The segment column the railing follows: nSurf - 1 for side 0, 0 for side 1.
					if (leftRightIndexNum == 0)
					{
						n = segment.nSurf - 1;
					}
					else
					{
						n = 0;
					}

					// Rows 0 to 3 go around the rectangle: bottom-inner, top-inner, top-outer,
					// bottom-outer. Row 4 repeats row 0 to close the loop.
					vertPos[0, i] = segment.vertPos[n, i] + offset * segment.right[n, i] + heightAbove * segment.up[n, i];
					vertPos[1, i] = segment.vertPos[n, i] + offset * segment.right[n, i] + (heightAbove + height) * segment.up[n, i];
					vertPos[2, i] = segment.vertPos[n, i] + (offset + width) * segment.right[n, i] + (heightAbove + height) * segment.up[n, i];
					vertPos[3, i] = segment.vertPos[n, i] + (offset + width) * segment.right[n, i] + heightAbove * segment.up[n, i];
					vertPos[4, i] = segment.vertPos[n, i] + offset * segment.right[n, i] + heightAbove * segment.up[n, i];
				}

				// The box is measured before normals and planes; CheckVisibility uses it.
				CreateAABB();  // Measure AABB to determine visibility.

				// calc normals
				for (int i = 0; i < nZ - 1; i++)
				{
					// Each row's normal comes from the triangle running to the next cross-section
					// row and one step along the length.
					vertNorm[0, i] = FMath.CalcNormal(vertPos[0, i], vertPos[0, i + 1], vertPos[1, i + 1]);
					vertNorm[1, i] = FMath.CalcNormal(vertPos[1, i], vertPos[1, i + 1], vertPos[2, i + 1]);
					vertNorm[2, i] = FMath.CalcNormal(vertPos[2, i], vertPos[2, i + 1], vertPos[3, i + 1]);
					vertNorm[3, i] = FMath.CalcNormal(vertPos[3, i], vertPos[3, i + 1], vertPos[4, i + 1]);
					vertNorm[4, i] = FMath.CalcNormal(vertPos[4, i], vertPos[4, i + 1], vertPos[0, i + 1]);
				}

				// The last row has no next point along the length, so it uses the previous one and
				// negates the result to keep the same orientation.
				int ii = nZ - 1;
				vertNorm[0, ii] = -FMath.CalcNormal(vertPos[0, ii], vertPos[0, ii - 1], vertPos[1, ii - 1]);
				vertNorm[1, ii] = -FMath.CalcNormal(vertPos[1, ii], vertPos[1, ii - 1], vertPos[2, ii - 1]);
				vertNorm[2, ii] = -FMath.CalcNormal(vertPos[2, ii], vertPos[2, ii - 1], vertPos[3, ii - 1]);
				vertNorm[3, ii] = -FMath.CalcNormal(vertPos[3, ii], vertPos[3, ii - 1], vertPos[4, ii - 1]);
				vertNorm[4, ii] = -FMath.CalcNormal(vertPos[4, ii], vertPos[4, ii - 1], vertPos[0, ii - 1]);

				for (int i = 0; i < nZ; i++)
				{
					// u rises by 0.25 per face around the loop, v runs from 0 to 1 along the
					// railing; nZ must be at least 2.
					vertTex[0, i] = new Vector2(0, i / (float)(nZ - 1));
					vertTex[1, i] = new Vector2(0.25f, i / (float)(nZ - 1));
					vertTex[2, i] = new Vector2(0.5f, i / (float)(nZ - 1));
					vertTex[3, i] = new Vector2(0.75f, i / (float)(nZ - 1));
					vertTex[4, i] = new Vector2(1, i / (float)(nZ - 1));
				}

				// Vertex number = row * nZ + k, which matches the row-major order FillVertexBuffer
				// writes.
				int k = 0;
				for (int n1 = 0; n1 < nX - 1; n1++)
				{
					for (int n2 = 0; n2 < nZ - 1; n2++)
					{
						indices[k++] = (Int16)((n1 + 0) * nZ + (n2 + 0));
						indices[k++] = (Int16)((n1 + 0) * nZ + (n2 + 1));
						indices[k++] = (Int16)((n1 + 1) * nZ + (n2 + 0));

						indices[k++] = (Int16)((n1 + 1) * nZ + (n2 + 0));
						indices[k++] = (Int16)((n1 + 0) * nZ + (n2 + 1));
						indices[k++] = (Int16)((n1 + 1) * nZ + (n2 + 1));
					}
				}

                // Calc planes
                for (int n1 = 0; n1 < nX-1; n1++)
                {
                    for (int n2 = 0; n2 < nZ-1; n2++)
                    {
                        // These planes are the ones CheckForImpact reports as ride.railingPlane.
                        vertPlane[n1,n2,0] = Plane.FromPoints(
                            vertPos[n1 + 0, n2 + 0], vertPos[n1 + 1, n2 + 0], vertPos[n1 + 0, n2 + 1]);

                        vertPlane[n1,n2,1] = Plane.FromPoints(
                            vertPos[n1 + 1, n2 + 0], vertPos[n1 + 1, n2 + 1], vertPos[n1 + 0, n2 + 1]);
                    }
                }

				// Calc matrices that transforms into a cube (0,0,0),(0,0,1),(0,1,0),(0,1,1),(1,0,0),(1,0,1),(1,1,0),(1,1,1)
				// Location on railing surface is obtained by a matrix inversion.
				rcs = new Matrix[nZ - 1];
				// subSegLength[k] is the length of corner 0's edge in sub-segment k;
				// CheckForImpact uses it as the Z range of that window.
				subSegLength = new float[nZ - 1];
				Vector3 v1 = new Vector3();
				Vector3 v2 = new Vector3();
				Vector3 v3 = new Vector3();
				Vector3 v4 = new Vector3();
				for (int j = 0; j < nZ - 1; j++)
				{
					// The basis rows are unit vectors across the width, up the height and along
					// the length, and row 4 carries corner 0. The inverse therefore gives local
					// coordinates in world units along those directions.
					v1 = vertPos[3, j] - vertPos[0, j];
					v1.Normalize();
					v2 = vertPos[1, j] - vertPos[0, j];
					v2.Normalize();
					v3 = vertPos[0, j + 1] - vertPos[0, j];
					subSegLength[j] = v3.Length();
					v3.Normalize();
					v4 = vertPos[0, j];

					rcs[j] = new Matrix();
					rcs[j].M11 = v1.X;
					rcs[j].M12 = v1.Y;
					rcs[j].M13 = v1.Z;

					rcs[j].M21 = v2.X;
					rcs[j].M22 = v2.Y;
					rcs[j].M23 = v2.Z;

					rcs[j].M31 = v3.X;
					rcs[j].M32 = v3.Y;
					rcs[j].M33 = v3.Z;

					rcs[j].M41 = v4.X;
					rcs[j].M42 = v4.Y;
					rcs[j].M43 = v4.Z;
					rcs[j].M44 = 1;

					rcs[j].Invert();
				}

				indicesCount = indices.Length;
				vertexCount = nX * nZ;
				triangleCount = indicesCount / 3;

				vertexType = typeof(UserVertexFormats.PNTvertex);
				vertexFormat = UserVertexFormats.PNTvertex.FVF;
				elements = UserVertexFormats.PNTvertex.elements;

				effectFilename = "railingtech.fx";

				material = new Material();
				ColorValue cv = new ColorValue(1f, 1f, 1f, 1f);
				material.AmbientColor = cv;
				material.DiffuseColor = cv;
				material.SpecularColor = cv;
				
				material.SpecularSharpness= 8f;


			}

			/// <summary>
			/// Set effect settings with current values for the camera.
			/// </summary>            
			public override void UpdateEffect(Camera camera, LightProperties light, Counter counter)
			{
				// Identity world matrix because the railing vertices are already in world space;
				// viewProj is passed as worldViewProj for the same reason.
				Matrix mat=Matrix.Identity;

				effect.SetValue("worldViewProj", camera.viewProj);
				effect.SetValue("world", mat);
				effect.SetValue("worldInverseTranspose", mat);
				effect.SetValue("eyePos", FMath.Vector3To4Pos(camera.pos));

				effect.SetValue("largeTex", texture);

				effect.SetValue("aMaterial", material.AmbientColor);
				effect.SetValue("dMaterial", material.DiffuseColor);
				effect.SetValue("sMaterial", material.SpecularColor);

				effect.SetValue("aLight", light.ambient);
				effect.SetValue("dLight", light.diffuse);
				effect.SetValue("sLight", light.specular);

				effect.SetValue("sLightPower", material.SpecularSharpness);


				effect.SetValue("lightVec", FMath.Vector3To4Vec(light.lightVec));
				effect.SetValue("fogColor",light.fogColor);
				effect.SetValue("fogStart",light.fogStart);
				effect.SetValue("fogRange",light.fogRange);
				effect.SetValue("addLightFactor", light.addLightFactor);
			}

			/// <summary>
			/// Fills the vertex- and index-buffer with the railing geometry.
			/// </summary>
			public void FillVertexBuffer()
			{
				// Copies vertices row by row around the cross-section, with k running fastest; the
				// five-row count matches nX.
				Vector3[] position = new Vector3[vertexCount];
				Vector3[] normal = new Vector3[vertexCount];
				Vector2[] texture = new Vector2[vertexCount];
				int i = 0;
				for (int n1 = 0; n1 < 5; n1++)
				{
					for (int n2 = 0; n2 < nZ; n2++)
					{
						position[i] = vertPos[n1, n2];
						normal[i] = vertNorm[n1, n2];
						texture[i] = vertTex[n1, n2];
						i++;
					}
				}

				FillPNTVertexBufferFromArrays(position, normal, texture, indices);
			}
            /// <summary>
            /// Creates the entire AABB for entire rail by determining max-min X,Y,Z settings.
            /// </summary>
            public void CreateAABB()
            {
                // Row 4 repeats row 0, so rows 0..3 are enough for the box.
                AABB = new AxisAlignedBoundingBox();
                for (int i1 = 0; i1 < 4; i1++)
                {
                    for (int i2 = 0; i2 < nZ; i2++)
                    {
                        AABB.CheckForMaxMin(vertPos[i1,i2]);
                    }
                }   
            }
			/// <summary>
			/// To determine an impact with rail and ball. Calculates whether the ball is 
			/// within a length of the rail, then checks sides and corner points for impacts.
			/// </summary>
            public bool CheckForImpact(Vector3 posObj, float radius, CoasterRideData ride, Counter counter)
			{
				// Finds the first sub-segment whose length window holds the ball's local Z. Within
				// it, the ball is classed as facing one of the four faces or one of the four
				// corners, and its distance to that face or corner is measured. The ball counts as
				// touching when that distance is below 1.01 times its radius.
				Vector3 posObj2 = new Vector3();

				// Points in the planes that are in the railing window
				int sidenum, pointnum;
				bool isPoint;

				bool isOnWindow = false;
				bool isOnPlane = false;

				// Flags are cleared first. If no window matches, the method returns false and
				// leaves distToRailing at its previous value.
				ride.isOnRailingPoint = false;
				ride.isOnRailingPlane = false;
				for (int n = 0; n < nZ-1 && !isOnWindow; n++)
				{
					// Local coordinates: X across the width from corner 0, Y up the height, Z
					// along the length.
					posObj2 = Vector3.TransformCoordinate(posObj, rcs[n]);

					// Z must lie strictly inside the window; a ball exactly at a joint matches no
					// window.
					if (posObj2.Z>0 & posObj2.Z<subSegLength[n])
					{
                        isOnWindow = true;
                        
                        ride.railingAlongDir = vertPos[0, n + 1] - vertPos[0, n]; 
                        ride.railingAlongDir.Normalize();                    

						sidenum = -1;
						pointnum = -1;
						// A face is chosen when the ball is inside the rectangle's span on one
						// axis and within 0.01 of, or beyond, that face on the other. For example,
						// (-0.3, 0.2) with height 0.5 gives face 0.
						float s = 0.01f;
						if (posObj2.X < 0f + s & posObj2.Y > 0f & posObj2.Y < height) sidenum = 0;
						if (posObj2.Y > height - s & posObj2.X > 0f & posObj2.X < width) sidenum = 1;
						if (posObj2.X > width - s & posObj2.Y > 0f & posObj2.Y < height) sidenum = 2;
						if (posObj2.Y < 0f + s & posObj2.X > 0f & posObj2.X < width) sidenum = 3;
						// A corner is chosen when the ball lies outside the rectangle on both
						// axes; corners are numbered like cross-section rows 0..3.
						if (posObj2.Y < 0f & posObj2.X < 0f) pointnum = 0;
						if (posObj2.Y > height & posObj2.X < 0f) pointnum = 1;
						if (posObj2.Y > height & posObj2.X > width) pointnum = 2;
						if (posObj2.Y < 0f & posObj2.X > width) pointnum = 3;

						// Neither or both matched: the side face nearer to the ball's X, face 0
						// below half the width and face 2 otherwise, is used instead.
						if (sidenum == -1 & pointnum == -1 | sidenum > -1 & pointnum > -1)
						{
							if (posObj2.X < width / 2) sidenum = 0;
							else sidenum = 2;
						}

						ride.railingSideNbr = sidenum;
						ride.railingPointNbr = pointnum;

						// A corner wins only when no face was chosen.
						if (sidenum == -1 & pointnum > -1) isPoint = true;
						else isPoint = false;

						if (isPoint)
						{
							ride.isOnRailingPoint = true;
							ride.isOnRailingPlane = false;
	                        
							ride.railingPoint = vertPos[pointnum, n] + 
								posObj2.Z * ride.railingAlongDir;
						}
						else
						{
							ride.isOnRailingPoint = false;
							ride.isOnRailingPlane = true;

							// Triangle 0 of the face plane at this sub-segment.
							ride.railingPlane = vertPlane[sidenum, n, 0];
							
							ride.railingPoint = vertPos[sidenum, n] +
								posObj2.Z * ride.railingAlongDir;

						}

						if (isPoint)
						{
							// Corner distance is Euclidean in the cross-section plane; for example
							// a ball at (-0.3, -0.4) next to corner 0 is 0.5 away.
							if (pointnum == 0)
							{
								ride.distToRailing = FMath.Sqrt(FMath.Sq(posObj2.X) + FMath.Sq(posObj2.Y));								
							}
							if (pointnum == 1)
							{
								ride.distToRailing = FMath.Sqrt(FMath.Sq(posObj2.X) + FMath.Sq(posObj2.Y - height));
							}
							if (pointnum == 2)
							{
								ride.distToRailing = FMath.Sqrt(FMath.Sq(posObj2.X - width) + FMath.Sq(posObj2.Y - height));
							}
							if (pointnum == 3)
							{
								ride.distToRailing = FMath.Sqrt(FMath.Sq(posObj2.X - width) + FMath.Sq(posObj2.Y));
							}
						}
						else
						{
							// Face distances are signed and positive outside the railing: face 0
							// gives -X, so the example (-0.3, 0.2) yields 0.3.
							if (sidenum == 0)
							{
								ride.distToRailing = -posObj2.X;
							}
							if (sidenum == 1)
							{
								ride.distToRailing = posObj2.Y - height;
							}
							if (sidenum == 2)
							{
								ride.distToRailing = posObj2.X - width;
							}
							if (sidenum == 3)
							{
								ride.distToRailing = -posObj2.Y;
							}
						}
					}
				}

				
				if (isOnWindow)
				{
					// The 1% margin counts a ball resting exactly at its radius as touching.
					if (ride.distToRailing < radius * 1.01f) isOnPlane = true;
					else
					{
						isOnPlane = false;
						ride.isOnRailingPlane = false;
						ride.isOnRailingPoint = false;
					}
				}
				
				return isOnPlane;
			}
			#endregion

			/// <summary>
			/// Field order must match the reading constructor.
			/// </summary>
			public void WriteToFile(BinaryWriter w)
			{
				w.Write(segmentIndexNum);
				w.Write(leftRightIndexNum);
				w.Write(heightAbove);
				w.Write(height);
				w.Write(width);
				w.Write(offset);

				w.Write(this.textureFilename);

				CommonTasks.WriteToBinary(material, w);
			}
		}
		#endregion

		#region CoasterSegment class
		public class CoasterSegment : GenericSceneObject
		{
			/// <summary>
			/// Position of the segment in the coaster's array; CalcFullSegment compares it with 0
			/// to skip the joint adjustment on the first segment.
			/// </summary>
			public int num;
			public string name;

			public float yawAngle, rollAngle;
			/// <summary>
			/// B is twice the largest |x| and H the largest |y| of the profile, both set by
			/// CalcSegment.
			/// </summary>
			public float B, L, H;

			/// <summary>
			/// When true, CalcSegment always regenerates the profile arrays x and y; when false it
			/// keeps them if both exist.
			/// </summary>
			public bool isCurvedProfile;
			public float rad, radAngle;			// used for recalc of mixing-settings
			public Vector3 pos;

			public float textureOffsetU, textureOffsetV;
			public float textureScaleU, textureScaleV;

			public int nX, nZ;
			public bool isup;

			//
			// Temporary profile variables
			//
			public int nSurf;
			/// <summary>
			/// nSurf (set just above) is the number of profile points on the riding surface; the
			/// other nX - nSurf columns form the underside loop. segmentPos holds the profile moved
			/// to this segment's pos, yaw and roll, and serves as the Catmull-Rom control points.
			/// </summary>
			public Vector3[] segmentPos;
			public float[] x, y;

			// Edges that defines mixing-regions
			public float mixingA0, mixingA1, mixingB0, mixingB1; 

			/// <summary>
			/// Used only when isFitTexture is false, as divisors of the arc length that drives the
			/// texture coordinates.
			/// </summary>
			public float textureScaleArgX = 1.0f, textureScaleArgZ = 1.0f;

			public bool isFitTexture = false;

			public int surfaceMaterialType;
			public bool isTransparent = false;

			// Material for ice in mixingA-regions
			public Material materialIce;

			//
			// Vertex settings
			//
            public Vector3[,] vertPos;
			public Vector3[,] vertNorm;
			public Vector2[,] vertTex;
            public float[,] vertMixing;

            
            public short[] indices;

			//
			// Vertex settings for hi-res mini-segment
			//
            public Vector3[,] miniVertPos;
            public Vector3[,] miniVertNorm;
            public Vector2[,] miniVertTex;
            public float[,] miniVertMixing;
            public short[] miniIndices;

			/// <summary>
			/// Mini-mesh sampling steps: every miniXDivider-th column and every miniZDivider-th row
			/// of the full mesh.
			/// </summary>
			public int miniXDivider, miniZDivider;
            public int miniNz, miniNx;
			public VertexBuffer miniVertexBuffer;
            public IndexBuffer miniIndexBuffer;
			public int miniVertexCount;
			public int miniIndicesCount;
			public int miniTriangleCount;

			// Graphical-only stuff, none of these will affect the simulation

			// Used for the graphical arrows, etc
			public VertexBuffer vertexBufferStart;
			/// <summary>
			/// Editor lines: the nX profile points followed by 13 helper points.
			/// </summary>
			public VertexDeclaration vertexDeclarationStart;

			public Effect effectStart;
			public string effectStartFilename;
			public ColorValue colorStart;

			/// <summary>
			/// vertPlane[i, j, 0] is the triangle (i,j), (i+1,j), (i,j+1); [i, j, 1] is (i+1,j),
			/// (i+1,j+1), (i,j+1).
			/// </summary>
			public Plane[,,] vertPlane;

			// Used for drawing the arrows
			public Vector3[,] forward;
			/// <summary>
			/// Per-vertex unit vectors: forward along the track, right toward the lower column
			/// index, up as their cross product.
			/// </summary>
			public Vector3[,] right;
			public Vector3[,] up;

			public bool isLastSegment;		//dynamic
			public bool isNZhasChanged;		
			public bool isAStartingPoint = false;	

            #region CoasterSegment Methods

            /// <summary>
            /// Create a new coaster-segment from generation settings
            /// </summary>
            public CoasterSegment(int nX, int nZ, float yaw, float roll, float rad, float radAngle, bool isup,
                float mixingA0, float mixingA1, float mixingB0, float mixingB1, Vector3 pos, int num, string name)
            {
                // InitSegment must come before CalcSegment; the profile arithmetic in CalcSegment
                // leaves nX at its input value, so the counts set in InitSegment stay valid.
                yawAngle = yaw;
                rollAngle = roll;
                L = 0f;
                this.rad = rad;
                this.radAngle = radAngle;
                this.isup = isup;
                this.mixingA0 = mixingA0;
                this.mixingA1 = mixingA1;
                this.mixingB0 = mixingB0;
                this.mixingB1 = mixingB1;
                this.pos = pos;
                this.nX = nX;
                this.nZ = nZ;
                this.num = num;
                this.name = name;
                isLastSegment = false;
                isAStartingPoint = true;
                isCurvedProfile = true;
                x = null;
                y = null;
                isFitTexture = true;
                textureScaleArgX = 1f;
                textureScaleArgZ = 1f;

                InitSegment();
                CalcSegment();
            }

            /// <summary>
            /// Read this coaster-segment from a binary-file
            /// </summary>
            public CoasterSegment(BinaryReader r)
            {
                // Reads the record SaveToFile writes through WriteToFile, field for field; meshes
                // are built later by CalcSegments(false).
                num = r.ReadInt32();
                name = r.ReadString();
                yawAngle = r.ReadSingle();
                rollAngle = r.ReadSingle();
                B = r.ReadSingle();
                L = r.ReadSingle();
                H = r.ReadSingle();
                isCurvedProfile = r.ReadBoolean();
                rad = r.ReadSingle();
                radAngle = r.ReadSingle();

				pos = CommonTasks.Vec3FromBinary(r);
                
                textureOffsetU = r.ReadSingle();
                textureOffsetV = r.ReadSingle();
                textureScaleU = r.ReadSingle();
                textureScaleV = r.ReadSingle();
                nX = r.ReadInt32();
                nZ = r.ReadInt32();
                isup = r.ReadBoolean();

                // The profile arrays are read as stored, so CalcSegment is not needed after
                // loading.
                nSurf = r.ReadInt32();

				// Arrays might be null, conditional reading
				x = CommonTasks.FloatArrayFromBinary(r);
				y = CommonTasks.FloatArrayFromBinary(r);
				segmentPos = CommonTasks.Vec3ArrayFromBinary(r);

                mixingA0 = r.ReadSingle();
                mixingA1 = r.ReadSingle();
                mixingB0 = r.ReadSingle();
                mixingB1 = r.ReadSingle();

                textureScaleArgX = r.ReadSingle();
                textureScaleArgZ = r.ReadSingle();

                isFitTexture = r.ReadBoolean();
                surfaceMaterialType = r.ReadInt32();
                isTransparent = r.ReadBoolean();

                isAStartingPoint = r.ReadBoolean();
                isLastSegment = r.ReadBoolean();
                if (isLastSegment == false)       // only the last coaster segment have no texture settings...
                {
                    materialIce = CommonTasks.MaterialFromBinary(r);

                    // Only segments that are not last carry textures, an effect name and materials
                    // in the file.
                    textures = new Texture[3];
                    textureFilenames = new string[3];

                    textureFilenames[0] = r.ReadString();
                    textureFilenames[1] = r.ReadString();
                    textureFilenames[2] = r.ReadString();

                    effectFilename = r.ReadString();
                    material = CommonTasks.MaterialFromBinary(r);
                    // The stored material colours and sharpness are replaced here by white and 16.
                    material.AmbientColor = new ColorValue(1f, 1f, 1f, 1f);
                    material.DiffuseColor = new ColorValue(1f, 1f, 1f, 1f);
                    material.SpecularColor = new ColorValue(1f, 1f, 1f, 1f);
                    material.SpecularSharpness = 16f;
                }



                effectStartFilename = r.ReadString();

                // Segments use the vertex format with a mixing channel, unlike the PNT format of
                // railings and strip.
                vertexType = typeof(UserVertexFormats.PNTMvertex);
                vertexFormat = UserVertexFormats.PNTMvertex.FVF;
                elements = UserVertexFormats.PNTMvertex.elements;

                // Create ordinary vertex buffer
                vertexCount = nX * nZ;
                indicesCount = (nX - 1) * (nZ - 1) * 6;
                triangleCount = indicesCount / 3;

                colorStart = new ColorValue(1f, 0f, 0f, 1f);
            }


            /// <summary>
            /// Sets nZ from how sharply the track bends. Slope is |dy| over horizontal distance for
            /// the spans to seg0, seg2 and seg3. The change in slope per average span length adds
            /// 1000 / 4 × smoothFactor subdivisions per unit, and the heading change to seg2 adds
            /// more. The total is capped at 20.
            /// </summary>
            public void DetermineNZ(int baseNZ, CoasterSegment seg0, CoasterSegment seg2, CoasterSegment seg3)
            {
                float[] len = new float[3];
                float[] hangle = new float[3];
                float[] dhangle = new float[2];

                len[0] = (float)Math.Sqrt(FMath.Sq(seg0.pos.X - pos.X) + FMath.Sq(seg0.pos.Z - pos.Z));
                len[1] = (float)Math.Sqrt(FMath.Sq(pos.X - seg2.pos.X) + FMath.Sq(pos.Z - seg2.pos.Z));
                len[2] = (float)Math.Sqrt(FMath.Sq(seg2.pos.X - seg3.pos.X) + FMath.Sq(seg2.pos.Z - seg3.pos.Z));

                // Neighbours at the same horizontal position give a zero span length here.
                hangle[0] = Math.Abs(seg0.pos.Y - pos.Y) / len[0];
                hangle[1] = Math.Abs(pos.Y - seg2.pos.Y) / len[1];
                hangle[2] = Math.Abs(seg2.pos.Y - seg3.pos.Y) / len[2];

                // Change in slope divided by the mean of the two span lengths. For example,
                // dhangle values of 0.004 and 0.002 with smoothFactor 1 add (4 + 2) / 4 = 1.5,
                // truncated to 1.
                dhangle[0] = (hangle[1] - hangle[0]) / ((len[0] + len[1]) / 2);
                dhangle[1] = (hangle[2] - hangle[1]) / ((len[1] + len[2]) / 2);

                // The extra subdivisions grow with the change in slope toward the previous and
                // the next spans.
                nZ = baseNZ + (int)((Math.Abs(dhangle[0]) * 1000 + Math.Abs(dhangle[1]) * 1000) / 4 * RandomCoasterData.smoothFactor);

                // Both headings are brought into -π..π before they are compared.
                float yaw1 = seg2.yawAngle;
                while (yaw1 > FMath.PI) yaw1 -= FMath.PI * 2;
                while (yaw1 < -FMath.PI) yaw1 += FMath.PI * 2;

                float yaw2 = yawAngle;
                while (yaw2 > FMath.PI) yaw2 -= FMath.PI * 2;
                while (yaw2 < -FMath.PI) yaw2 += FMath.PI * 2;

                // Unwraps across ±π. For example, yaw1 = -3 and yaw2 = 3 become 3.28 and 3, giving
                // dyaw 0.28 rather than 6.
                if (yaw1 < 0 & yaw1 < -FMath.PI / 2 & yaw2 > 0) yaw1 += FMath.PI * 2;
                if (yaw2 < 0 & yaw2 < -FMath.PI / 2 & yaw1 > 0) yaw2 += FMath.PI * 2;

                float dyaw = Math.Abs(yaw1 - yaw2);
                // A warning only; the count is still computed and the 20 cap still applies.
                if (dyaw > FMath.PI / 2) MessageBox.Show("dyaw too large!");

                // Truncates dyaw / π / 2 × 80 × smoothFactor - baseNZ. For example, dyaw = π/4,
                // base 8 and smoothFactor 1 give 10 - 8 = 2 extra subdivisions; negative results
                // add nothing.
                int nzn = (int)(dyaw / FMath.PI / 2 * 80 * RandomCoasterData.smoothFactor - baseNZ);
                if (nzn < 0) nzn = 0;
                nZ += nzn;

                if (nZ > 20) nZ = 20;

                // Buffer sizes follow the new nZ.
                vertexCount = nX * nZ;
                indicesCount = (nX - 1) * (nZ - 1) * 6;
                triangleCount = indicesCount / 3;
            }

			/// <summary>
			/// Initial coaster settings
			/// </summary>
			public void InitSegment()
			{
				// Must be done AFTER segment-settings!

				vertexType = typeof(UserVertexFormats.PNTMvertex);
				// Defaults for a generated segment; the file constructor reads these values
				// instead.
				vertexFormat = UserVertexFormats.PNTMvertex.FVF;
				elements = UserVertexFormats.PNTMvertex.elements;

				vertexCount = nX * nZ;
				indicesCount = (nX - 1) * (nZ - 1) * 6;
				triangleCount = indicesCount / 3;

				effectFilename = "coastertech.fx";
				effectStartFilename = "singlelinesegmenttech.fx";

				// New textures for snow-parts, etc..
				textures = new Texture[3];
				// Three texture slots: base, gloss, and a third bound as tex1 by UpdateEffect.
				textureFilenames = new string[3];

				textureFilenames[0] = "coaster/metall2.jpg";

				textureFilenames[1] = "coaster/tst1.png";
				textureFilenames[2] = "coaster/snowice.dds";

				material = new Material();
				ColorValue cv = new ColorValue(1f, 1f, 1f, 1f);
				ColorValue cv3 = new ColorValue(0.8f, 0.8f, 0.8f, 1f);

				material.AmbientColor = new ColorValue(0.5f, 0.5f, 0.5f);
				material.DiffuseColor = new ColorValue(0.5f, 0.5f, 0.5f);
				material.SpecularColor = cv;

				material.SpecularSharpness = 8.0f;

				// Second material, passed as the *1 values next to the main material in
				// UpdateEffect.
				materialIce = new Material();
				materialIce.AmbientColor = cv3;
				materialIce.DiffuseColor = cv3;

				materialIce.SpecularColor = cv;
				materialIce.SpecularSharpness = 4.0f;

				colorStart = new ColorValue(1f, 0f, 0f, 1f);
			}

			/// <summary>
			/// Calculations for coaster-segments.
			/// </summary>
			public void CalcSegment()
			{
				//
				// Calculate upwards-going profile for surface
				//
				int svf = Math.Max(7, (nX - 4) / 5);

				// Splits nX into surface and underside: svf = max(7, (nX - 4) / 5) underside
				// points and nSurf = nX - 4 - svf surface points. For example nX = 40 gives svf =
				// 7 and nSurf = 29. The reassignment of nX gives back the same value.
				nSurf = nX - 4 - svf;
				nX = nSurf + svf + 4;

				segmentPos = new Vector3[nX];

				// Profile layout: nSurf points on a circular arc, a duplicate of the last one, one
				// outer point, svf underside points sweeping back, another duplicate, and a final
				// point equal to the first. That is nSurf + svf + 4 = nX points in all.
				if (isCurvedProfile | x == null | y == null)
				{
					x = new float[nX];
					y = new float[nX];

					float angle;
					// The surface arc spans radAngle centred on the lowest point. For example
					// radAngle = π and nSurf = 29 give angles from -π/2 to π/2 in steps of π/28.
					float dangle = radAngle / (nSurf - 1);
					float r1, r2;
					float upDown = 1;
					if (isup == false) upDown = -1;

					int k = 0;
					for (int i = 0; i < nSurf; i++)
					{
						// y = rad(1 - cos) is 0 at the centre and rises toward both edges; upDown
						// = -1 mirrors it for an inverted profile.
						angle = -radAngle / 2 + dangle * i;
						x[i + k] = rad * FMath.Sin(angle);
						y[i + k] = upDown * rad * (1 - FMath.Cos(angle));
					}
					k += nSurf;


					// The repeated points give zero-length edges; CalcFullSegment tests for this
					// equality when it picks neighbours for normals.
					x[k] = x[k - 1];
					y[k] = y[k - 1];

					k++;

					// r1 is the underside offset, both outward (rad + r1) and downward (-r1).
					r1 = 0.1f * rad + radAngle / 8;
					angle = radAngle / 2;

					x[k] = (rad + r1) * FMath.Sin(angle);
					y[k] = upDown * (rad + r1) * (1 - FMath.Cos(angle)) - r1;

					k++;

					// The underside runs from +radAngle/2 back to -radAngle/2 in svf points; svf
					// is at least 7, so the divisor is never zero.
					r2 = radAngle / (svf - 1);
					for (int i = 0; i < svf; i++)
					{
						angle = radAngle / 2 - r2 * i;
						x[i + k] = (rad + r1) * FMath.Sin(angle);
						y[i + k] = upDown * (rad + r1) * (1 - FMath.Cos(angle)) - r1;
					}
					k += svf;

					x[k] = x[k - 1];
					y[k] = y[k - 1];

					k++;
					// The last point equals the first, closing the cross-section loop.
					x[nX - 1] = x[0];
					y[nX - 1] = y[0];
				}

				float maxx = 0;
				float maxy = 0;

				for (int i = 0; i < nX; i++)
				{
					if (Math.Abs(x[i]) > maxx) maxx = Math.Abs(x[i]);
					if (Math.Abs(y[i]) > maxy) maxy = Math.Abs(y[i]);
				}
				// Measured on the untransformed profile.
				B = maxx * 2;
				H = maxy;
				for (int i = 0; i < nX; i++)
				{
					segmentPos[i] = new Vector3(x[i], y[i], 0);

					// Places each profile point with yaw and roll about the local axes, then moves
					// it to the segment position.
					Matrix mat = Matrix.RotationYawPitchRoll(yawAngle, 0, rollAngle) * Matrix.Translation(pos);
					segmentPos[i].TransformCoordinate(mat);
				}
			}

			/// <summary>
			/// Creates the segment vertex-buffer and the buffer for the editor arrows.
			/// </summary>
			public void CreateAllVertexBuffers(Device dev)
			{
				// The segment flagged last gets no main buffer because it is never meshed or
				// drawn.
				if (!isLastSegment)
				{
					CreateVertexBuffer(dev);
				}

				// vertex buffer for start arrows, etc, used by effect start
				if (vertexDeclarationStart == null)
				{
					// The editor-line declaration is created once and kept across buffer rebuilds.
					vertexDeclarationStart = new VertexDeclaration(dev, UserVertexFormats.Position.elements);
				}
				// nX profile points plus 13 helper points, matching FillVertexBufferStart and
				// DrawStartPrimitives.
				vertexBufferStart = new VertexBuffer(typeof(UserVertexFormats.Position), nX + 13, dev, Usage.Dynamic | Usage.WriteOnly,
					UserVertexFormats.Position.FVF, Pool.Default);
				CommonTasks.AddVB(vertexBufferStart);
			}

			/// <summary>
			/// Disposal of vertex-buffers.
			/// </summary>
			public void DisposeAllVertexBuffers()
			{
				DisposeVertexBuffer();

				// Each buffer is removed from the CommonTasks list before disposal; the null and
				// Disposed checks let this run more than once.
				if (vertexBufferStart != null) if (!vertexBufferStart.Disposed) { CommonTasks.RemoveVB(vertexBufferStart); vertexBufferStart.Dispose(); }
				if (miniVertexBuffer != null) if (!miniVertexBuffer.Disposed) { CommonTasks.RemoveVB(miniVertexBuffer); miniVertexBuffer.Dispose(); }
				if (miniIndexBuffer != null) if (!miniIndexBuffer.Disposed) { CommonTasks.RemoveIB(miniIndexBuffer); miniIndexBuffer.Dispose(); }
			}

			/// <summary>
			/// Obtain the starting position of the ball on this segment
			/// </summary>
			public Vector3 BallStartPos(RollinProp rollinProp)
			{
				// Start point near the centre column of row 1, mostly weighted to that vertex,
				// then lifted by two ball radii along the surface normal. For example, a radius of
				// 0.5 lifts it by 1 unit.
				Vector3 pos = 0.8f * vertPos[nSurf / 2, 1] +
					  0.1f * vertPos[nSurf / 2 + 1, 1] +
					  0.1f * vertPos[nSurf / 2, 0];

				pos += rollinProp.radius * vertNorm[nSurf / 2, 1] * 2;

				return pos;
			}

			/// <summary>
			/// Find plane at current position on coaster
			/// </summary>
			public Plane FindPlane(Vector3 posObj, CoasterRideData ride)
			{
				// Uses the quad and triangle found by the last FindIndex call.
				return vertPlane[ride.closestX, ride.closestZ, ride.triangleNum];
			}

			/// <summary>
			/// Find center position on segment (position where normal-force acts in centrifugal direction)
			/// </summary>
			public Vector3 FindPosOfSegment(Vector3 posObj, CoasterRideData ride)
			{
				// Moves the ball back along the contact plane normal by its distance, giving the
				// foot point on the surface.
				Vector3 pos = posObj - CommonTasks.PlaneNormal(ride.coasterPlane) * ride.distToCoaster;

				return pos;
			}

			/// <summary>
			/// Find index for segment
			/// </summary>
			public bool FindIndex(Vector3 posObj, CoasterRideData ride, Counter counter)
			{
				// Casts a ray from the ball along the negative normal of each quad's triangle 0. A
				// quad's triangle 1 is tested only when triangle 0 misses or hits farther than the
				// best so far. The nearest hit gives the quad, the triangle, the barycentric U and
				// V, and ride.distToCoaster.
				IntersectInformation cpi = new IntersectInformation();

				bool forward, isImpact, isFlipped;
				isImpact = false;

				forward = false;
				isFlipped = false;

				int iClosest = 0;
				int	jClosest = 0;
				float distMin = float.MaxValue;
				IntersectInformation cpiClosest = cpi;

				// locate closest node in coaster.
				for (int i = 0; i < nX - 1; i++)
				{
					for (int j = 0; j < nZ - 1; j++)
					{
						// In triangle 0, the second vertex is one row ahead and the third one
						// column across.
						forward = Geometry.IntersectTri(vertPos[i, j],
                                    vertPos[i, j + 1], vertPos[i + 1, j], posObj, -CommonTasks.PlaneNormal(vertPlane[i, j, 0]), out cpi);
                     
						if (forward && cpi.Dist <distMin)
						{
							isImpact = true;
							ride.distToCoaster = cpi.Dist;
							distMin = ride.distToCoaster;

							iClosest = i;
							jClosest = j;
							cpiClosest = cpi;

							ride.triangleNum = 0;
							isFlipped = true;
						}
						else
						{
							// Triangle 1 is (i+1,j), (i,j+1), (i+1,j+1).
							forward = Geometry.IntersectTri(vertPos[i + 1, j],
								vertPos[i, j + 1], vertPos[i + 1, j + 1], posObj, -CommonTasks.PlaneNormal(vertPlane[i, j, 1]), out cpi);
                                                    

							if (forward && cpi.Dist <distMin)
							{
								isImpact = true;

								ride.distToCoaster = cpi.Dist;
								distMin = ride.distToCoaster;

								iClosest = i;
								jClosest = j;
								cpiClosest = cpi;

								ride.triangleNum = 1;
								isFlipped = false;
							}
						}
					}
				}

				// U and V come from the closest hit, not from the last triangle tested.
				cpi = cpiClosest;
				// The three vertex indices of the chosen triangle, in the same order as the
				// triangle passed to IntersectTri.
				int[] iix = new int[3];
				int[] iiz = new int[3];

				// iix and iiz are sent back. uses normal topside triangles 
				if (isFlipped)
				{
					// isFlipped marks a hit on triangle 0.
					iix[0] = iClosest;
					iix[1] = iClosest;
					iix[2] = iClosest + 1;

					iiz[0] = jClosest;
					iiz[1] = jClosest + 1;
					iiz[2] = jClosest;
				}
				else
				{
					iix[0] = iClosest + 1;
					iix[1] = iClosest;
					iix[2] = iClosest + 1;

					iiz[0] = jClosest;
					iiz[1] = jClosest + 1;
					iiz[2] = jClosest + 1;
				}

				ride.closestX = iClosest;
				ride.closestZ = jClosest;
				ride.ix = iix;
				ride.iz = iiz;

				// With no hit, xf and zf are zero, the quad is 0,0, and ride.triangleNum and
				// distToCoaster keep their previous values.
				if (isImpact)
				{
					ride.U = cpi.U;
					ride.V = cpi.V;

					if (isFlipped)
					{
						// For triangle 0, U moves along the row direction and V across columns. So
						// xf = V and zf = U.
						ride.xf = cpi.V;
						ride.zf = cpi.U;
					}
					else
					{
						// For triangle 1, which starts at (i+1, j), xf = 1 - U and zf = U + V. For
						// example, U = 0.3 and V = 0.2 give xf = 0.7 and zf = 0.5.
						ride.xf = 1 - cpi.U;
						ride.zf = cpi.V + cpi.U;
					}
				}
				else
				{
					ride.xf = 0;
					ride.zf = 0;
				}

				// Set even without a hit, so coasterPlane always refers to some triangle of this
				// segment.
				ride.coasterPlane = vertPlane[iClosest, jClosest, ride.triangleNum];
                
				return isImpact;
			}

			/// <summary>
			/// Calculate the rolling-orientation of ball when it impacts with coaster
			/// </summary>
			public void CalcOrientationVector(CoasterRideData ride)
			{
				// Interpolates forward and right at the contact point with the same barycentric
				// weights FindIndex produced. It also does this for the centre column nSurf / 2 to
				// give the mid vectors, and builds each up vector as a cross product.
				if (!ride.isOnCoaster) return;

				Vector3 f1 = new Vector3();
				Vector3 r1 = new Vector3();
				Vector3 u1 = new Vector3();

				int i = ride.closestX;
				int j0 = nSurf / 2;
				int k = ride.closestZ;

				// Clamped so that the i + 1 and k + 1 lookups stay inside the arrays.
				if (i >= nX - 2) i = nX - 2;
				if (k >= nZ - 2) k = nZ - 2;

				float trg = 0;

				// Weights follow the triangle's vertex order: (1-U-V) for the first vertex, U for
				// the second, V for the third.
				if (ride.triangleNum == 0)
				{
					f1 = (ride.U * forward[i, k + 1] + ride.V * forward[i + 1, k] + (1 - ride.U - ride.V) * forward[i, k]);
					r1 = (ride.U * right[i, k + 1] + ride.V * right[i + 1, k] + (1 - ride.U - ride.V) * right[i, k]);

					ride.coasterMidForward = (ride.U * forward[j0, k + 1] + ride.V * forward[j0 + 1, k] + (1 - ride.U - ride.V) * forward[j0, k]);
					ride.coasterMidRight = (ride.U * right[j0, k + 1] + ride.V * right[j0 + 1, k] + (1 - ride.U - ride.V) * right[j0, k]);

					trg = ride.U;
				}
				else
				{
					f1 = (ride.U * forward[i, k + 1] + (1 - ride.U - ride.V) * forward[i + 1, k] + ride.V * forward[i + 1, k + 1]);
					r1 = (ride.U * right[i, k + 1] + (1 - ride.U - ride.V) * right[i + 1, k] + ride.V * right[i + 1, k + 1]);

					ride.coasterMidForward = (ride.U * forward[j0, k + 1] + (1 - ride.U - ride.V) * forward[j0 + 1, k] + ride.V * forward[j0 + 1, k + 1]);
					ride.coasterMidRight = (ride.U * right[j0, k + 1] + (1 - ride.U - ride.V) * right[j0 + 1, k] + ride.V * right[j0 + 1, k + 1]);

					trg = ride.U + ride.V;
				}

				f1.Normalize();
				r1.Normalize();

				// Up is recomputed from the interpolated vectors rather than read from the up
				// array.
				u1 = Vector3.Cross(f1, r1);
				u1.Normalize();

				ride.coasterOrientationForward = f1;
				ride.coasterOrientationRight = r1;
				ride.coasterOrientationUp = u1;

				ride.coasterMidForward.Normalize();
				ride.coasterMidRight.Normalize();
				ride.coasterMidUp = Vector3.Cross(ride.coasterMidForward, ride.coasterMidRight);
				ride.coasterMidUp.Normalize();
			}

			/// <summary>
			/// Each frame, update effect settigns for the coaster-segment,
			/// </summary>
			public override void UpdateEffect(Camera camera,LightProperties light, Counter counter)
			{
				// Vertices are in world space, so viewProj alone is enough. Each segment has two
				// material sets, and the vertex mixing value is sent alongside them through the
				// vertex format.
				effect.SetValue("viewProj", camera.viewProj);
				effect.SetValue("eyePos", FMath.Vector3To4Pos(camera.pos));

				effect.SetValue("tex0", textures[0]);
				effect.SetValue("tex0Gloss", textures[1]);
				effect.SetValue("tex1", textures[2]);

				effect.SetValue("aMaterial0", material.AmbientColor);
				effect.SetValue("dMaterial0", material.DiffuseColor);
				effect.SetValue("sMaterial0", material.SpecularColor);

				effect.SetValue("aMaterial1", materialIce.AmbientColor);
				effect.SetValue("dMaterial1", materialIce.DiffuseColor);
				effect.SetValue("sMaterial1", materialIce.SpecularColor);

				effect.SetValue("aLight", light.ambient);
				effect.SetValue("dLight", light.diffuse);
				effect.SetValue("sLight", light.specular);
				effect.SetValue("sLightPower0", material.SpecularSharpness);
				effect.SetValue("sLightPower1", materialIce.SpecularSharpness);

				effect.SetValue("lightVec", FMath.Vector3To4Vec(light.lightVec));
				effect.SetValue("fogColor",light.fogColor);
				effect.SetValue("fogStart",light.fogStart);
				effect.SetValue("fogRange",light.fogRange);
				effect.SetValue("addLightFactor", light.addLightFactor);
			}

			/// <summary>
			/// Settings for the editor-arrows, each frame.
			/// </summary>
			public void UpdateEffectStart(bool isCurrent,Camera camera, LightProperties light, Counter counter)
			{
				// Editor lines are in world space, so an identity world matrix is used.
				Matrix mat = Matrix.Identity;
				effectStart.SetValue("worldViewProj", camera.viewProj);
				effectStart.SetValue("world", mat);
				effectStart.SetValue("worldInverseTranspose", mat);
				effectStart.SetValue("eyePos", FMath.Vector3To4Pos(camera.pos));
				
				// The effect of blinking the current arrow with an rather simple, not speed dependant shader
				ColorValue col = colorStart;
				if (isCurrent)
				{
					// The highlight colour is weighted sin(counter.dt) toward red. For example, a
					// weight of 0.5 gives (1, 0.5, 0.5).
					ColorValue white = new ColorValue(1, 1, 1, 1);
					float dd = FMath.Sin(counter.dt);
					col.Red = dd * colorStart.Red + (1 - dd) * white.Red;
					col.Green = dd * colorStart.Green + (1 - dd) * white.Green;
					col.Blue = dd * colorStart.Blue + (1 - dd) * white.Blue;
				}

				effectStart.SetValue("color", col);

				effectStart.SetValue("fogColor",light.fogColor);
				effectStart.SetValue("fogStart",light.fogStart);
				effectStart.SetValue("fogRange",light.fogRange);
			}

			/// <summary>
			/// Draws the editor arrows and lines.
			/// </summary>
			public void DrawStartPrimitives(Device device, Counter counter)
			{
				// Drawn only while CoasterEditor.isDisplayText is set.
				if (CoasterEditor.isDisplayText)
				{
					device.VertexDeclaration = vertexDeclarationStart;
					int numPass = effectStart.Begin(0);
					for (int i = 0; i < numPass; i++)
					{
						effectStart.BeginPass(i);
						device.SetStreamSource(0, vertexBufferStart, 0);
						// A line strip of nX + 12 lines joins all nX + 13 vertices in order, so
						// consecutive helper points form the editor lines.
						device.DrawPrimitives(PrimitiveType.LineStrip, 0, nX - 1 + 13);
						effectStart.EndPass();
					}
					effectStart.End();
				}
			}

			/// <summary>
			/// Draws the reduced-resolution mini-segment.
			/// </summary>
			public void DrawMiniPrimitives(Device device, Counter counter)
			{
				// Check visibility
				if (isVisible)
				{
					// The vertex declaration is the one CreateMiniVertexBuffer created from the
					// segment's format.
					device.VertexDeclaration = vertexDeclaration;
					int numPass = effect.Begin(0);
					for (int i = 0; i < numPass; i++)
					{
						effect.BeginPass(i);

						device.SetStreamSource(0, miniVertexBuffer, 0);
						device.Indices = miniIndexBuffer;
						device.DrawIndexedPrimitives(PrimitiveType.TriangleList, 0, 0, miniVertexCount,
							0, miniTriangleCount);

						effect.EndPass();
					}
					effect.End();
				}
			}

			/// <summary>
			/// Calculates the reduced-resolution mini-segment from the full segment.
			/// </summary>
			public void CalcMiniSegment()
			{
				// Samples every (nX / 9)-th column and every third row. The +1 and the clamping
				// make sure the last column and row are included. For example, nX = 40 and nZ = 10
				// give divider 4, miniNx = 11 and miniNz = 5.
				miniXDivider = nX / 9;
				miniZDivider = 3;
				miniNx = (int)FMath.Ceil(nX / (float)miniXDivider) + 1;
				miniNz = (int)FMath.Ceil(nZ / (float)miniZDivider) + 1;

				miniVertexCount = miniNx * miniNz;
				miniTriangleCount = (miniNx - 1) * (miniNz - 1) * 2;
				miniIndicesCount = (miniNx - 1) * (miniNz - 1) * 6;

				miniVertPos = new Vector3[miniNx,miniNz];
                miniVertNorm = new Vector3[miniNx, miniNz];
                miniVertTex = new Vector2[miniNx, miniNz];
				miniVertMixing = new float[miniNx, miniNz];

				miniIndices = new short[(miniNx - 1) * (miniNz - 1) * 6];

                int H = 0;
                int W = 0;

                for (int i = 0; i < miniNx; i++)
                {
                    H = 0;
                    for (int j = 0; j < miniNz; j++)
                    {
                        // Indices are clamped to the last column and row, so the tail can repeat a
                        // sample: rows 0, 3, 6, 9, 9 in the example, which gives zero-area
                        // triangles.
                        miniVertPos[i, j] = vertPos[W, H];
                        miniVertTex[i, j] = vertTex[W, H];
                        miniVertMixing[i, j] = vertMixing[W, H];
                        miniVertNorm[i, j] = vertNorm[W, H];
                        
                        H += miniZDivider;
                        if (H > nZ - 1) H = nZ - 1;
                    }

                    W += miniXDivider;
                    if (W > nX - 1) W = nX - 1;  
                }

                int k = 0;
                // Same winding as the full mesh: (i,j), (i+1,j), (i,j+1), then (i+1,j), (i+1,j+1),
                // (i,j+1).
                for (int i = 0; i < miniNx - 1; i++)
                {
                    for (int j = 0; j < miniNz - 1; j++)
                    {
                        miniIndices[k++] = (Int16)((i + 0) * miniNz + (j + 0));
                        miniIndices[k++] = (Int16)((i + 1) * miniNz + (j + 0));
                        miniIndices[k++] = (Int16)((i + 0) * miniNz + (j + 1));

                        miniIndices[k++] = (Int16)((i + 1) * miniNz + (j + 0));
                        miniIndices[k++] = (Int16)((i + 1) * miniNz + (j + 1));
                        miniIndices[k++] = (Int16)((i + 0) * miniNz + (j + 1));
                    }
                }
			}

			/// <summary>
			/// Calculations for increased resolution - segments
			/// </summary>
			public void CalcFullSegment(CoasterSegment seg1, CoasterSegment seg3, CoasterSegment seg4)
			{
				// seg1 is the previous control, seg3 the next and seg4 the one after. Rows run
				// from this segment's profile to seg3's, so neighbouring segments share their
				// joining row.
				Random rand = new Random();

				//
				// Main Vertex positions
				//
				vertPos = new Vector3[nX, nZ];

				// Row 0 is the profile itself, the same value Catmull-Rom gives at t = 0.
				for (int i = 0; i < nX; i++)
				{
					vertPos[i, 0] = segmentPos[i];
				}

				// t = j / (nZ - 1); for example nZ = 5 gives t = 0, 0.25, 0.5, 0.75, 1, so the
				// last row equals seg3's profile.
				for (int i = 0; i < nX; i++)
				{
					for (int j = 1; j < nZ; j++)
					{
						float t = j / (float)(nZ - 1);
						vertPos[i, j] = Vector3.CatmullRom(seg1.segmentPos[i], segmentPos[i], seg3.segmentPos[i], seg4.segmentPos[i], t);
					}
				}


				// Vertex number = column * nZ + row, matching FillVertexBuffer's column-outer
				// order.
				indices = new Int16[(nX - 1) * (nZ - 1) * 6];

				int k = 0;
				for (int i = 0; i < nX - 1; i++)
				{
					for (int j = 0; j < nZ - 1; j++)
					{
						indices[k++] = (Int16)((i + 0) * nZ + (j + 0));
						indices[k++] = (Int16)((i + 1) * nZ + (j + 0));
						indices[k++] = (Int16)((i + 0) * nZ + (j + 1));

						indices[k++] = (Int16)((i + 1) * nZ + (j + 0));
						indices[k++] = (Int16)((i + 1) * nZ + (j + 1));
						indices[k++] = (Int16)((i + 0) * nZ + (j + 1));
					}
				}

				//
				// Perform topshape-normal calcs
				//
				vertNorm = new Vector3[nX,nZ];
                // Normals use neighbours behind the vertex in both directions, with separate cases
                // for the first row and the first column, which have no previous neighbour on that
                // side.
                for (int j=0; j< nZ;j++)
				{
					for (int i = 0; i < nX; i++)
					{
						if (i > 0 & j > 0)
						{
							// At a repeated profile point the previous column coincides, so the
							// next column is used instead. The changed operand order is why this
							// branch does not negate.
							if (vertPos[i, j] == vertPos[i - 1, j] && i < nX - 1)
							{
                                vertNorm[i,j] = FMath.CalcNormal(vertPos[i, j], vertPos[i, j - 1], vertPos[i + 1, j]);                                
							}
							else
							{
                                vertNorm[i,j] = -FMath.CalcNormal(vertPos[i, j], vertPos[i, j - 1], vertPos[i - 1, j]);                                
							}
						}
						else if (j == 0 && i > 0)
						{
							if (vertPos[i, j] == vertPos[i - 1, j] && i < nX - 1)
							{
								vertNorm[i,j] = FMath.CalcNormal(vertPos[i, j+1], vertPos[i, j], vertPos[i + 1, j]);                                
							}
							else
							{
                                vertNorm[i,j] = -FMath.CalcNormal(vertPos[i, j+1], vertPos[i, j], vertPos[i - 1, j]);                                
							}
						}
						else if (i == 0 && j > 0)
						{							
                            // The first column has no previous column, so it uses the next one.
                            vertNorm[i,j] = -FMath.CalcNormal(vertPos[i, j - 1], vertPos[i, j], vertPos[i + 1, j]);							
						}
						else if (j == 0 && i == 0)
						{							
                            vertNorm[i,j] = -FMath.CalcNormal(vertPos[i, j], vertPos[i, j+1], vertPos[i + 1, j]);							
						}
					}
				}

				//
				// Main vertex textures
				//
				vertTex = new Vector2[nX,nZ];

                // calc vertTexCoords
				if (isFitTexture)
				{
					// Fitted mode: surface u runs from 1 to 0 across the columns and v from 1 to 0
					// along the rows; the underside runs from 0 to 1 in both.
					for (int j = 0; j < nZ; j++)
					{
						for (int i = 0; i < nSurf; i++)
						{
							vertTex[i, j] = new Vector2((nSurf - 1 - i) / (float)(nSurf - 1), (nZ - 1 - j) / (float)(nZ - 1));
						}
						for (int i = nSurf; i < nX; i++)
						{
							vertTex[i, j] = new Vector2((i - nSurf) / (float)(nX - nSurf - 1), j / (float)(nZ - 1));
						}
					}
				}
				else
				{
					// Arc-length mode: u starts at 0.5 on the centre column and moves by each
					// edge's length over textureScaleArgX and nSurf. v drops row by row by the
					// centre line's step length.
					float uu = 1.0f;
					float ax, az;

					for (int j = 0; j < nZ; j++)
					{
						ax = 0.5f;
						vertTex[nSurf / 2, j] = new Vector2(ax, uu);

						for (int i = nSurf / 2; i > 0; i--)
						{
							Vector3 temp = vertPos[i, j] - vertPos[i - 1, j];
							ax += temp.Length() / textureScaleArgX / nSurf;

							vertTex[i - 1, j] = new Vector2(ax, uu);
						}

						ax = 0.5f;
						// This outward pass also runs over the underside columns, continuing the
						// same decreasing u.
						for (int i = nSurf / 2; i < nX-1; i++)
						{
							Vector3 temp = vertPos[i+1, j] - vertPos[i, j];
							ax -= temp.Length() / textureScaleArgX / nSurf;

							vertTex[i + 1, j] = new Vector2(ax, uu);
						}

						if (j + 1 < nZ)
						{
							Vector3 temp = vertPos[nSurf / 2, j + 1] - vertPos[nSurf / 2, j];
							az = temp.Length() / textureScaleArgZ / nSurf;

							uu -= az;
						}

					}
				}

				//
				// Calc planes
				//
                vertPlane=new Plane[nX-1,nZ-1,2];
                // The two triangles per quad match the index buffer's triangles.
                for (int i=0;i<nX-1;i++)
				{
					for (int j=0;j<nZ-1;j++)
					{
						vertPlane[i, j, 0] = Plane.FromPoints(vertPos[i + 0, j + 0], vertPos[i + 1, j + 0], vertPos[i + 0, j + 1]);
						vertPlane[i, j, 1] = Plane.FromPoints(vertPos[i + 1, j + 0], vertPos[i + 1, j + 1], vertPos[i + 0, j + 1]);
					}
				}

				// vertMixing
				vertMixing = new float[nX, nZ];

				// The four mixing boundaries are interpolated along the rows with the same
				// Catmull-Rom controls as the positions, so the bands blend smoothly into the next
				// segment.
				float[] numA0 = new float[nZ];
				float[] numA1 = new float[nZ];
                float[] numB0 = new float[nZ];
                float[] numB1 = new float[nZ];
				float dt;

				for (int j = 0; j < nZ; j++)
				{
					dt = j / (float)(nZ - 1);

					Vector4 tan0 = new Vector4(seg1.mixingA0, seg1.mixingA1, seg1.mixingB0, seg1.mixingB1);
					Vector4 tan1 = new Vector4(mixingA0, mixingA1, mixingB0, mixingB1);
					Vector4 tan2 = new Vector4(seg3.mixingA0, seg3.mixingA1, seg3.mixingB0, seg3.mixingB1);
					Vector4 tan3 = new Vector4(seg4.mixingA0, seg4.mixingA1, seg4.mixingB0, seg4.mixingB1);

                    Vector4 res = Vector4.CatmullRom(tan0, tan1, tan2, tan3, dt);

                    numA0[j] = res.X;
                    numA1[j] = res.Y;
                    numB0[j] = res.Z;
                    numB1[j] = res.W;
                }

				// Temporary variables indicating numbers
				for (int j=0;j<nZ;j++)
				{
					// Converts the fractional boundaries into surface column limits. For example,
					// with nSurf = 29, the boundaries 0.133, 0.333, 0.667 and 0.867 give columns
					// 3, 9, 19 and 25.
					int iA0 = (int)(numA0[j] * nSurf);
					int iA1 = (int)(numA1[j] * nSurf);
					int iB0 = (int)(numB0[j] * nSurf);
					int iB1 = (int)(numB1[j] * nSurf);

					for (int i = 0; i < iA0; i++)
					{
						vertMixing[i, j] = 1;
					}
					// Falls from 1 to 0 across the band: with iA0 = 3 and iA1 = 9, column 3 gets
					// 0.833 and column 8 gets 0.
					for (int i = iA0; i < iA1; i++)
					{
						vertMixing[i, j] = 1 - (i - iA0 + 1) / (float)(iA1 - iA0);
					}
					for (int i = iA1; i < iB0; i++)
					{
						vertMixing[i, j] = 0;
					}
					// Rises back to 1: with iB0 = 19 and iB1 = 25, column 19 gets 1/6 and column
					// 24 gets 1.
					for (int i = iB0; i < iB1; i++)
					{
						vertMixing[i, j] = (i - iB0 + 1) / (float)(iB1 - iB0);
					}
					for (int i = iB1; i < nSurf; i++)
					{
						vertMixing[i, j] = 1;
					}
	
					// and for the upper surface, it's always 0.5
					for (int i = nSurf; i < nX; i++)
					{
						vertMixing[i, j] = 0.5f;
					}
				}

				// forward+right+up
				forward = new Vector3[nX,nZ];
				right = new Vector3[nX,nZ];
				up = new Vector3[nX,nZ];
				// Forward points to the next row, or from the previous row on the last one. Right
				// points toward the lower column index. The last column, and columns nSurf - 1 and
				// nSurf * 2 + 1, take it from the previous column instead.
				for (int i = 0; i < nX; i++)
				{
					for (int j = 0; j < nZ; j++)
					{
						if (j < nZ - 1)
						{							
							forward[i, j] = vertPos[i, j + 1] - vertPos[i, j];
						}
						else
						{	
							forward[i, j] = vertPos[i, j] - vertPos[i, j - 1];
						}
						forward[i, j].Normalize();

						if (i < nX - 1 & i != nSurf - 1 & i != nSurf*2+1)
						{
							right[i, j] = vertPos[i, j] - vertPos[i + 1, j];
						}
                        else
						{
							right[i,j] = vertPos[i-1,j] - vertPos[i, j];
						}
						right[i, j].Normalize();

						up[i, j] = Vector3.Cross(forward[i,j], right[i,j]);
						up[i, j].Normalize();						
					}
				}

				// Adjust prev segment if relevant
				if (this.num > 0)
				{
					// The previous segment's last-row forward is rewritten to point from its last
					// row to this segment's row 1, so it spans the joint. This is why the segments
					// are built in ascending order.
					for (int i = 0; i < nX; i++)
					{
						seg1.forward[i,seg1.nZ-1] = vertPos[i,1] - seg1.vertPos[i,seg1.nZ-1];
						seg1.forward[i,seg1.nZ-1].Normalize();
					}
				}

				// The box is used by FindSegment, SortSegments and visibility checks.
				CreateAABB();
			}

			/// <summary>
			/// Fills the main vertex-buffer
			/// </summary>
			public void FillVertexBuffer()
			{
				// Column-outer, row-inner order, matching the vertex numbers in indices.
				UserVertexFormats.PNTMvertex[] vertices = (UserVertexFormats.PNTMvertex[])vertexBuffer.Lock(0, 0);

				// Fill vertex buffers
				int k = 0;
				for (int i = 0; i < nX; i++)
				{
					for (int j = 0; j < nZ; j++)
					{
						vertices[k].position = vertPos[i, j];
						vertices[k].normal = vertNorm[i, j];
						vertices[k].tex0 = vertTex[i, j];
						vertices[k].mixing = vertMixing[i, j];
						k++;
					}
				}

				vertexBuffer.Unlock();

				// Fill index buffers
				GraphicsStream stm = indexBuffer.Lock(0, 0, 0);

				for (int i = 0; i < indices.Length; i++)
				{
					stm.Write(indices[i]);
				}

				indexBuffer.Unlock();
			}

			/// <summary>
			/// Creates the vertex- and index-buffer for the mini-segment.
			/// </summary>
			public void CreateMiniVertexBuffer(Device device)
			{
				// The declaration is shared with the full mesh if that one already created it.
				if (vertexDeclaration == null)
				{
					vertexDeclaration = new VertexDeclaration(device, this.elements);
				}

				miniVertexBuffer = new VertexBuffer(this.vertexType, miniVertexCount, device, Usage.Dynamic | Usage.WriteOnly,
					vertexFormat, Pool.Default);
				CommonTasks.AddVB(miniVertexBuffer);

				miniIndexBuffer = new IndexBuffer(typeof(short), miniIndicesCount, device, Usage.None, Pool.Default);
				CommonTasks.AddIB(miniIndexBuffer);			
			}

			/// <summary>
			/// Fills the vertex- and index-buffer for the mini-segment.
			/// </summary>
			public void FillMiniVertexBuffer()
			{
				// Same order as the mini indices: column outer, row inner.
				UserVertexFormats.PNTMvertex[] vertices = (UserVertexFormats.PNTMvertex[])miniVertexBuffer.Lock(0, 0);

				int k;
				k = 0;
				for (int i = 0; i < miniNx; i++)
				{
					for (int j = 0; j < miniNz; j++)
					{
						vertices[k].position = miniVertPos[i, j];
						vertices[k].normal = miniVertNorm[i, j];
						vertices[k].tex0 = miniVertTex[i, j];
						vertices[k].mixing = miniVertMixing[i, j];

						k++;
					}
				}
				miniVertexBuffer.Unlock();

				// Fill index buffers
				GraphicsStream stm2 = miniIndexBuffer.Lock(0, 0, 0);
				for (int i = 0; i < miniIndices.Length; i++)
				{
					stm2.Write(miniIndices[i]);
				}
				miniIndexBuffer.Unlock();
			}

			/// <summary>
			/// Fills the vertex-buffer used for the start-arrows.
			/// </summary>
			public void FillVertexBufferStart()
			{
				// After the profile come 13 helper points: the profile's last point and its nSurf
				// + 1 point dropped to Y = 0, then a line from nSurf + 1 down to the ground. A
				// midpoint follows, with lines from it to the four world edges (Z = 0, Z =
				// worldZSize, X = 0, X = worldXSize).
				UserVertexFormats.Position[] vertices2 = (UserVertexFormats.Position[])vertexBufferStart.Lock(0, 0);

				int k = 0;
				for (int i = 0; i < nX; i++)
				{
					vertices2[k++].position = segmentPos[i];
				}

				Vector3 textPos = segmentPos[nX - 1];
				textPos.Y = 0;
				Vector3 textPos2 = segmentPos[nSurf + 1];
				textPos2.Y = 0;
				Vector3 textMid = 0.5f*textPos+0.5f*textPos2;

				vertices2[k++].position = textPos;
				vertices2[k++].position = textPos2;

				vertices2[k++].position = segmentPos[nSurf + 1];
				vertices2[k++].position = textPos2;

				vertices2[k++].position = textMid;

				Vector3 textD, textU, textL, textR;
				textD = textMid;
				textD.Z = 0;
				textU = textMid;
				textU.Z = GameSetup.worldZSize;

				textL = textMid;
				textL.X = 0;
				textR = textMid;
				textR.X = GameSetup.worldXSize;

				vertices2[k++].position = textD;
				vertices2[k++].position = textMid;

				vertices2[k++].position = textU;
				vertices2[k++].position = textMid;

				vertices2[k++].position = textL;
				vertices2[k++].position = textMid;

				vertices2[k++].position = textR;
				vertices2[k++].position = textMid;

				vertexBufferStart.Unlock();
			}

			/// <summary>
			/// Calculates the AABB for entire segment
			/// </summary>
			public void CreateAABB()
			{
				AABB = new AxisAlignedBoundingBox();
				for (int i = 0; i < nX; i++)
				{
					for (int j = 0; j < nZ; j++)
					{
						AABB.CheckForMaxMin(vertPos[i, j]);
					}
				}
			}

			/// <summary>
			/// Field order must match the reading constructor exactly.
			/// </summary>
			public void WriteToFile(BinaryWriter w)
			{
				w.Write(num);
				w.Write(name);
				w.Write(yawAngle);
				w.Write(rollAngle);
				w.Write(B);
				w.Write(L);
				w.Write(H);
				w.Write(isCurvedProfile);
				w.Write(rad);
				w.Write(radAngle);

				CommonTasks.WriteToBinary(pos, w);

				w.Write(textureOffsetU);
				w.Write(textureOffsetV);
				w.Write(textureScaleU);
				w.Write(textureScaleV);
				w.Write(nX);
				w.Write(nZ);
				w.Write(isup);
				w.Write(nSurf);

				CommonTasks.WriteToBinary(x,w);
				CommonTasks.WriteToBinary(y, w);
				CommonTasks.WriteToBinary(segmentPos, w);

				w.Write(mixingA0);
				w.Write(mixingA1);
				w.Write(mixingB0);
				w.Write(mixingB1);

				w.Write(textureScaleArgX);
				w.Write(textureScaleArgZ);

				w.Write(isFitTexture);
				w.Write(surfaceMaterialType);
				w.Write(isTransparent);

				w.Write(isAStartingPoint);
				w.Write(isLastSegment);
				if (isLastSegment == false)
				{
					CommonTasks.WriteToBinary(materialIce, w);

					w.Write(textureFilenames[0]);
					w.Write(textureFilenames[1]);
					w.Write(textureFilenames[2]);

					w.Write(effectFilename);
					// A fixed white material with sharpness 32 is written; the reader replaces its
					// colours with white and its sharpness with 16.
					CommonTasks.WriteToBinary(new Material() { AmbientColor = new ColorValue(1, 1, 1, 1), DiffuseColor = new ColorValue(1, 1, 1, 1), SpecularColor = new ColorValue(1, 1, 1, 1), SpecularSharpness = 32 }, w);
            
				}

				w.Write(effectStartFilename);
			}
			/// <summary>
			/// Dispose of effect
			/// </summary>
			public override void Dispose()
			{
				// effectStart is disposed here in addition to what the base class releases.
				base.Dispose();

				if (effectStart != null)
				{
					effectStart.Dispose();
				}
			}
            #endregion
		}
    #endregion
	}
}
