using System;
using System.Drawing;
using System.Drawing.Imaging;
using System.Windows.Forms;
using Microsoft.DirectX;
using Microsoft.DirectX.Direct3D;
using Microsoft.DirectX.DirectInput;
using Device = Microsoft.DirectX.Direct3D.Device;

namespace RollinCoaster
{
    public class GroundMap
    {

		public ColorValue deepWaterColor;

		public Texture waterDepthTexture;

		public int numSurfaceTex = 4;
		public Texture[] surfaceTex;

		public int numRowsFine;
		public int numColsFine;

		public int numRowsCoarse;
		public int numColsCoarse;

		public ushort[,] heightmap;
		public float maxHeight;
		public string filename;
		public float dx;
		public float dz;
		
		public float offsetX;
		public float offsetZ;
		public float sizeX;
		public float sizeZ;
		public float textureTileScale = 16.0f;

        public SubGrid subGrid;
        public int coarseDivider;
        public bool isAlreadyRemoved;

        public int[,] coarseSubCellRows;
        public int[,] coarseSubCellCols;
        public int[,] fineSubCellRows;
        public int[,] fineSubCellCols;

        public short[] indices;
		public Vector3[] vertPos;
		public Vector3[] vertNorm;
		public Vector2[] vertTex;

		
		
		// Temporary variables to speed up height calculations
		Vector3 p0 = new Vector3();
		Vector3 p1 = new Vector3();
		Vector3 p2 = new Vector3();
		Plane plane = new Plane();

		// Some ground modifiers
		public float snowK;
		public float grassK;
		public float beachK;

		public float snowM;
		public float grassM;
		public float beachM;

		public float snowSlopeM;
		public float snowSlopeK;
		public float grassSlopeM;
		public float grassSlopeK;

		public bool isGroundModifiersHasChanged = true;

		public int deSampleFactor;

        /// <summary>
        /// Loads the base height image and sets the grid size, spacing and default shading
        /// constants. GenerateSubGrid must run before CreateVertexBuffer and FillVertexBuffer,
        /// because those read subGrid and the cell size arrays.
        /// </summary>
        public GroundMap(float sizeX, float sizeZ, int deSampleFactor, float maxHeight, string filename)
		{
			this.deSampleFactor = deSampleFactor;
			Bitmap bmp = null;

			// Setup heightmap
			filename = GameSetup.executablePath + "/" + GameSetup.texturePath + "/heightmaps/" + filename;
			try
			{
				bmp = new Bitmap(filename);
			}
			catch (Exception ex)
			{
				MessageBox.Show("Error loading heightmap: " + filename + "\n" + ex.Message);
				throw new Exception("Error loading heightmap");
            }
            
			// Only every deSampleFactor-th pixel is sampled, and the integer division drops any
			// remainder. A 1025-pixel-wide image with factor 4 gives 256 columns, and the last
			// pixel is not read.
			numColsFine = bmp.Width / deSampleFactor;
			numRowsFine = bmp.Height / deSampleFactor;
			heightmap = new ushort[numColsFine, numRowsFine];
			Color heightVal;
			float currentHeight;
			for (int ix = 0; ix < numColsFine; ix++)
			{
				for (int iz = 0; iz < numRowsFine; iz++)
				{
					heightVal = bmp.GetPixel(ix * deSampleFactor, iz * deSampleFactor);
					currentHeight = heightVal.R / 255.0f;
					// Only the red channel is read, so the images are expected to be grey. A value
					// of 0..255 is stretched to 0..65535; for example, R=128 gives 32896.
					heightmap[ix, iz] = (ushort)(ushort.MaxValue * currentHeight);
				}
			}
			bmp.Dispose();
			offsetX = 0.0f;
			offsetZ = 0.0f;
			this.sizeX = sizeX;
			this.sizeZ = sizeZ;
			textureTileScale = 16;
			this.maxHeight = maxHeight;

            // There is one fewer spacing than there are points. For example, 256 columns over
            // sizeX 512 gives dx = 512/255 ≈ 2.008, so column 255 sits exactly at sizeX.
            dx = sizeX / (numColsFine - 1);
            dz = sizeZ / (numRowsFine - 1);

			// Allocate memory for textures
			surfaceTex = new Texture[numSurfaceTex];
		
			
			// Normal calculations
			p0 = new Vector3();
			p1 = new Vector3();
			p2 = new Vector3();
			plane = new Plane();

			// Some ground modifiers
			snowK = 2.15f;
			snowM = -0.37f;

			grassK = 1.2f;
			grassM = 0.89f;

			beachK = 15.64f;
			beachM = 0.04f;
		
			snowSlopeK = 3.25f;
			snowSlopeM = -0.5f;
			grassSlopeK = 2.84f;
			grassSlopeM = -0.7f;

			isGroundModifiersHasChanged = true;

			// In world set this water color
			deepWaterColor = new ColorValue(20, 27, 35, 255);
		}	// End Map.cs constructor

        // Smooth map - de-noice a little
        public void SmoothMap(int width)
        {
        	// A uint accumulator is used because the sum of a box of ushort heights overflows
        	// ushort. For example, 25 samples of 65535 add up to 1638375, which uint holds easily.
        	uint[,] heightmapSmoothed = new uint[numColsFine, numRowsFine];

			if (FMath.Remainder(width/2.0f) < 0.01f)
				width--;
			if (width < 3)
				width = 3;
			// The width is capped so the box cannot be larger than the grid in either direction.
			if (width > numColsFine || width > numRowsFine)
				width = Math.Min(numColsFine, numRowsFine);
            
			// The box filter covers (2·filterRad+1)² samples. For example, width 5 gives a radius
			// of 2 and 25 samples per cell.
			int filterRad = (int)Math.Floor(width / 2.0f);
			// Only cells at least filterRad away from every edge get a full box. The loop never
			// reads outside the array.
			for (int ix = filterRad; ix < numColsFine-filterRad; ix++)
			{
				for (int iz = filterRad; iz < numRowsFine-filterRad; iz++)
				{
					uint pointCount = 0;
					for (int ix2 = -filterRad; ix2 <= filterRad; ix2++)
						for (int iz2 = -filterRad; iz2 <= filterRad; iz2++)
                        {
							heightmapSmoothed[ix, iz] += heightmap[ix+ix2, iz+iz2];
							pointCount++;
						}
                    
					// Dividing by the sample count gives the mean. The result is at most 65535, so
					// it fits back into a ushort.
					heightmapSmoothed[ix, iz] = heightmapSmoothed[ix, iz] / pointCount;

				} // End for j
			}	// End for i

			// Only the filtered cells are written back; the border keeps its heights.
			for (int ix = filterRad; ix < numColsFine-filterRad; ix++)
			{
				for (int iz = filterRad; iz < numRowsFine-filterRad; iz++)
					heightmap[ix, iz] = (ushort)heightmapSmoothed[ix, iz];
			}
		}	// End MapSmooth



		/// <summary>
		/// Mixes a tiled grey image into the heights. The image repeats tileFactor times across the
		/// map in each direction.
		/// </summary>
		public void AddRepetedOverlay(float worldHeightFraction, int tileFactor, string filename)
		{
			Bitmap bmp = null;

			// Setup heightmap
			filename = GameSetup.executablePath + "/" + GameSetup.texturePath + "/heightmaps/" + filename;
			try
			{
				bmp = new Bitmap(filename);
			}
			catch (Exception ex)
			{
				MessageBox.Show("Error loading heightmap: " + filename + "\n" + ex.Message);
				throw new Exception("Error loading heightmap");
			}

			for (int i = 0; i < numColsFine; i++)
			{
				// texIndex runs from 0 to tileFactor across the grid. Its fractional part picks
				// the position inside one tile, so with tileFactor 4, column i at 30% of the map
				// reads 20% into a tile.
				float texIndex = i / (float)(numColsFine-1) * tileFactor;
				int i2 = (int)((texIndex - FMath.Floor(texIndex)) * (bmp.Width-1));

				for (int j = 0; j < numRowsFine; j++)
				{
					float texIndex2 = j / (float)(numRowsFine-1) * tileFactor;
					int j2 = (int)((texIndex2 - FMath.Floor(texIndex2)) * (bmp.Height-1));

                    Color col = bmp.GetPixel(i2, j2);
                    // The product of the three channels, divided by 256³, lies in [0,1). A mid
                    // grey of 128 in every channel gives 0.125, so darker colours drop off
                    // quickly.
                    float colAvg = (float)col.R * col.G * col.B / (256.0f * 256.0f * 256.0f);
					
					// worldHeightFraction is the share kept from the current heights. For example,
					// 0.8 keeps 80% of the existing height and adds 20% of the overlay scaled to
					// the full ushort range.
					float currHeight = heightmap[i, j] * worldHeightFraction + colAvg * ushort.MaxValue * (1-worldHeightFraction);

					// The clamp keeps the value from wrapping when it is cast back to ushort.
					if (currHeight > ushort.MaxValue)
						currHeight = ushort.MaxValue;

					heightmap[i, j] = (ushort)currHeight;
				}
			}
			bmp.Dispose();
		}	// End AddRepeatedOverlay



		/// <summary>
		/// Overlays part of a larger world height image, centred on worldX and worldZ in 0..255
		/// world-map space. The part covered is 255/worldMapSizeFactor units wide.
		/// </summary>
		public void AddWorldMap(float worldX, float worldZ, string worldFilename, bool isMakeMean)
		{
			float currHeight;
			float colAvg;
			float ix0, iz0, ix1, iz1, ix, iz;
			bool ixOutOfBounds, izOutOfBounds;
			float worldMapFactor = 0.96f;
			
			
			float worldMapSizeFactor = GameSetup.worldMapSizeFactor;
			Bitmap bmp = null;
			// Setup heightmap
			worldFilename = GameSetup.executablePath + "/" + GameSetup.texturePath + "/heightmaps/" + worldFilename;
			try
			{
				bmp = new Bitmap(worldFilename);
			}
			catch (Exception ex)
			{
				MessageBox.Show("Error loading world heightmap: " + worldFilename + "\n" + ex.Message);
				throw new Exception("Error loading world heightmap");
			}
			float numCol = bmp.Width;
			float numRow = bmp.Height;
			float rx = 255.0f / (numCol-1.0f);
			float rz = 255.0f / (numRow-1.0f);

			ixOutOfBounds = false;
			izOutOfBounds = false;
			for (int i = 0; i < numColsFine; i++)
			{
				// This maps column i into a window of width 255/worldMapSizeFactor centred on
				// worldX. For example, factor 4 and worldX 128 give ix from 96.125 at i=0 to
				// 159.875 at the last column.
				ix = i / (float)(numColsFine-1)/worldMapSizeFactor * 255.0f + worldX - (255.0f/worldMapSizeFactor) / 2.0f; 
				// Converts the 0..255 coordinate to a pixel coordinate in the world image. ix0 is
				// the pixel to its left and ixFrac is the distance past that pixel.
				ix1 = (ix / 255.0f) * (numCol-1.0f);
				ix0 = (int)FMath.Floor(ix1);

				ixOutOfBounds = false;
				// Columns whose left pixel is outside 0..width-2 get no world-map contribution. Pixel
				// ix0+1 is read for interpolation.
				if (ix0 > numCol - 2)
				{
					ixOutOfBounds = true;
				}
				if (ix0 < 0)
				{
					ixOutOfBounds = true;
				}

				int ix0i = (int)ix0;
				int ix1i = ix0i + 1;
				float ixFrac = (ix1 - ix0);

				for (int j = 0; j < numRowsFine; j++)
				{
                    iz = j / (float)(numRowsFine - 1) / worldMapSizeFactor * 255.0f + worldZ - (255.0f / worldMapSizeFactor) / 2.0f;
                    iz1 = (iz / 255.0f) * (numRow - 1.0f);
                    iz0 = (int)FMath.Floor(iz1);

                    izOutOfBounds = false;
					if (iz0 > numRow - 2)
					{
						izOutOfBounds = true;
					}
					if (iz0 < 0)
					{
						izOutOfBounds = true;
					}
                    
					int iz0i = (int)iz0;
					int iz1i = iz0i + 1;
					float izFrac = (iz1 - iz0);

					// Out-of-bounds cells keep colAvg at zero. In the mean mode they get only the
					// recentred old height, and in the other mode they get height zero.
					colAvg = 0; // colAvg will only normally change, when we are not outside the worldbounds
					if (ixOutOfBounds | izOutOfBounds)
					{
						colAvg = 0;
					}
					else
					{
						// These are the four neighbouring pixels. The value is interpolated along
						// X on both rows first, then along Z between the two results.
						Color colorX0Z0 = bmp.GetPixel(ix0i, iz0i);
						Color colorX0Z1 = bmp.GetPixel(ix0i, iz1i);

						Color colorX1Z0 = bmp.GetPixel(ix1i, iz0i);
						Color colorX1Z1 = bmp.GetPixel(ix1i, iz1i);

						float diffZ0 = (float)colorX1Z0.R - colorX0Z0.R;
						float slopeIx0 = diffZ0 / rx;
						float redZ0 = slopeIx0 * ixFrac + colorX0Z0.R;

						float diffZ1 = (float)colorX1Z1.R - colorX0Z1.R;
						float slopeIx1 = diffZ1 / rx;
						float redZ1 = slopeIx1 * ixFrac + colorX0Z1.R;

						float diffZ = redZ1 - redZ0;
						float slopeIz = diffZ / rz;
						float red = slopeIz * izFrac + redZ0;

						colAvg = red / 255.0f;

					} // End else ixitem in bounds

					// In mean mode the old height is shifted so that mid-range becomes zero,
					// weighted by 1-worldMapFactor (0.04), and the world map supplies 96%. The
					// shift can make the sum negative, so it is clamped at zero below.
					if (isMakeMean)
						currHeight = (heightmap[i, j]-ushort.MaxValue/2.0f) * (1 - worldMapFactor) + colAvg * ushort.MaxValue * worldMapFactor;
					else
					{
						currHeight = colAvg * ushort.MaxValue + heightmap[i, j] * (1 - worldMapFactor);
						currHeight = colAvg * ushort.MaxValue;
					}

					// The result is clamped to 0..65535 before the cast to ushort.
					if (currHeight > ushort.MaxValue)
						currHeight = ushort.MaxValue;
					if (currHeight < 0.0f)
						currHeight = 0.0f;

					heightmap[i, j] = (ushort)currHeight;
					
					
				}	// End for j
			}	// End for i
			bmp.Dispose();
		}	// End AddWorldMap



		// Return param in Model coordinates IMPORTANT
		public float Heightmap(int ix, int iz)
		{
			// Indices outside the grid return 0 rather than throwing, so callers can read one step
			// past an edge.
			if (ix >= numColsFine ||
				ix < 0 ||
				iz >= numRowsFine ||
				iz < 0)
				return 0;
			else
				return (float)heightmap[ix, iz] / ushort.MaxValue * maxHeight;
		}


		/// <summary>
		/// Splits the fine grid into subGridCols × subGridRows tiles and records each tile's size
		/// for the fine and the coarse grid. It must run before CreateVertexBuffer.
		/// </summary>
		public void GenerateSubGrid(int coarseDivider, int subGridCols, int subGridRows)
		{
			this.coarseDivider = coarseDivider;

            subGrid = new SubGrid(subGridCols, subGridRows);
            subGrid.isUseMini = GameSetup.isUseMini;
            subGrid.usageName = "ground";
            subGrid.isIndexBuffered = true;

            coarseSubCellRows = new int[subGridCols, subGridRows];
            coarseSubCellCols = new int[subGridCols, subGridRows];

            fineSubCellRows = new int[subGridCols, subGridRows];
            fineSubCellCols = new int[subGridCols, subGridRows];

            //every possible subgrid has the same resolution, clarification:
            //subgrid measures grid values, not vertex values, except when they are all in the middle
            //Grid 5x5 consists of
            //1 1 1 1 0
            //1 1 1 1 0
            //1 1 1 1 0 .... etc. this example is the only one where there are 4x4 subgrids inside an 5x5 array
            //seen down the grid there is always one line remaining that will be interpolated next time
            for (int i = 0; i < subGrid.subGridCols; ++i)
            {
                int colsSize;
                // Every tile except the last in a direction takes one extra line, so it shares its
                // edge with the next tile and no gap appears. For example, 256 columns in 4 tiles
                // gives sizes 65, 65, 65 and 64, starting at columns 0, 64, 128 and 192, and the
                // last tile ends at column 255.
                if (i < subGrid.subGridCols - 1)
                    colsSize = numColsFine / subGrid.subGridCols + 1;
                else
                    colsSize = numColsFine / subGrid.subGridCols;

                for (int j = 0; j < subGrid.subGridRows; ++j)
                {
                    int rowsSize;
                    if (j < subGrid.subGridRows - 1)
                        rowsSize = numRowsFine / subGrid.subGridRows + 1;
                    else
                        rowsSize = numRowsFine / subGrid.subGridRows;

                    fineSubCellCols[i, j] = colsSize;
                    fineSubCellRows[i, j] = rowsSize;
                }
            }



            //calculate grid resolutions
            numColsCoarse = (int)FMath.Ceil(numColsFine / (float)coarseDivider) + 1;
            numRowsCoarse = (int)FMath.Ceil(numRowsFine / (float)coarseDivider) + 1;

            for (int ix = 0; ix < subGrid.subGridCols; ix++)
            {
                int subColsMini; // desired number of cols to include one sub grid
                // Both branches give numColsCoarse/subGridCols + 1, so every coarse tile has the
                // same size.
                if (ix < subGrid.subGridCols - 1)
                    subColsMini = numColsCoarse / subGrid.subGridCols + 1;
                else
                    subColsMini = numColsCoarse / subGrid.subGridCols + 1;

                for (int iz = 0; iz < subGrid.subGridRows; iz++)
                {
                    int subRowsMini;
                    if (iz < subGrid.subGridRows - 1)
                        subRowsMini = numRowsCoarse / subGrid.subGridRows + 1;
                    else
                        subRowsMini = numRowsCoarse / subGrid.subGridRows + 1;

                    coarseSubCellCols[ix, iz] = subColsMini;
                    coarseSubCellRows[ix, iz] = subRowsMini;
                }
            }
		}

		/// <summary>
		/// Returns false as soon as one texture fails to load, leaving the later slots unset.
		/// surfaceTexNames needs at least numSurfaceTex entries.
		/// </summary>
		public bool LoadTextures(Device device, string[] surfaceTexNames)
		{
			for (int i = 0; i < numSurfaceTex; i++)
			{
				Texture tempTex = CommonTasks.LoadTexture(device, surfaceTexNames[i]);
				if (tempTex == null)
					return false;
				else
					surfaceTex[i] = tempTex;
			}
			return true;
		}
		

		// Just a small function to fill the array to a certain height
		// Should only be used for testing
		public void GenerateBlankHeightMap(float value)
		{
			// value is given in model height units and converted back to the ushort scale. value
			// equal to maxHeight stores 65535.
			for (int i = 0; i < numColsFine; i++)
				for (int j = 0; j < numRowsFine; j++)
					heightmap[i, j] = (ushort)((value / maxHeight) * ushort.MaxValue);
		}

		// Return depth values for water coherence effect
		// depth from (waterHeight-Heightmap.Heightmap)
		public Bitmap GenerateDepthBMPFromHeight(float waterHeight)
		{
			// create bitmap
			Bitmap bmp = new Bitmap(numColsFine, numRowsFine, PixelFormat.Format32bppArgb);

			// Create a temporary array to store depth values in
			// Also find maximum depth

			float [,]depthValues = new float[numColsFine, numRowsFine];
			float maxDepth = 0;
			for (int i = 0; i < numColsFine; i++)
				for (int j = 0; j < numRowsFine; j++)
				{
					// Only want to include values up to water height
					if (Heightmap(i, j) < waterHeight)
						depthValues[i, j] = (waterHeight - Heightmap(i, j));
					// Otherwise no depth
					else
						depthValues[i, j] = 0;
					
					if (depthValues[i, j] > maxDepth)
						maxDepth = depthValues[i, j];
				}


			// Normalize to 255
			for (int i = 0; i < numColsFine; i++)
				for (int j = 0; j < numRowsFine; j++)
				{
					depthValues[i, j] = (depthValues[i, j] / waterHeight)*255.0f;
					bmp.SetPixel(i, j, Color.FromArgb((int)depthValues[i, j], (int)depthValues[i, j], (int)depthValues[i, j]));
				}

			return bmp;
		}

		// Return depth values for water coherence effect
		// depth from (waterHeight-Heightmap.Heightmap)
		// Returns highest depth found
		public float GenerateDepthBMPFromHeight(float waterHeight, string outFileName)
		{
			// create bitmap
			Bitmap bmp = new Bitmap(numColsFine, numRowsFine);

			// Create a temporary array to store depth values in
			// Also find maximum depth

			float [,]depthValues = new float[numColsFine, numRowsFine];
			float maxDepth = 0;
			for (int i = 0; i < numColsFine; i++)
				for (int j = 0; j < numRowsFine; j++)
				{
					// Only want to include values up to water height
					if (Heightmap(i, j) < waterHeight)
						depthValues[i, j] = (waterHeight - Heightmap(i, j));
					// Otherwise no depth
					else
						depthValues[i, j] = 0;
					
					if (depthValues[i, j] > maxDepth)
						maxDepth = depthValues[i, j];
				}


			// Normalize to 255
			for (int i = 0; i < numColsFine; i++)
				for (int j = 0; j < numRowsFine; j++)
				{
					// Depth is scaled relative to the deepest point. For example, a maxDepth of 40
					// and a depth of 10 give grey level 63. A map wholly above the water is black.
					depthValues[i, j] = maxDepth > 0 ? (depthValues[i, j] / maxDepth)*255.0f : 0;
					bmp.SetPixel(i, j, Color.FromArgb((int)depthValues[i, j], (int)depthValues[i, j], (int)depthValues[i, j]));
				}

			// Save file
			outFileName = GameSetup.executablePath + "/" + GameSetup.texturePath + "/heightmaps/" + outFileName;
			// A failed save only shows a message, and the max depth is still returned.
			try
			{
				bmp.Save(outFileName);
			}
			catch(Exception ex)
			{
				MessageBox.Show("Error saving heightmap: " + outFileName + "\n" + ex.Message);
			}	// end try
			bmp.Dispose();

			// Return max depth
			return maxDepth;
		}	// End GeneratDepthBMPFromHeight


		public void DisposeVertexBuffer()
		{
            subGrid.DisposeVertexIndexBuffers();
        }

		/// <summary>
		/// Works out index, vertex and triangle counts per tile from the sizes set in
		/// GenerateSubGrid, then creates the DirectX buffers. It also resets isAlreadyRemoved so
		/// the next fill may trim counts again.
		/// </summary>
		public void CreateVertexBuffer(Device device, VertexDeclaration decl)
		{
            // Allocate memory to lists
            for (int ix = 0; ix < subGrid.subGridCols; ix++)
            {
                for (int iz = 0; iz < subGrid.subGridRows; iz++)
                {
                    // Always one line less in the index array or vertex array. Only on the edges of the grid is this not the case, also here it doesn't hurt
                    subGrid.fineIndicesCount[ix, iz] = (fineSubCellCols[ix, iz] - 1) * (fineSubCellRows[ix, iz] - 1) * 6;

                    // Store number of vertices in fine resolution fully contained in a subgrid
                    subGrid.fineVertexCount[ix, iz] = (fineSubCellCols[ix, iz]) * (fineSubCellRows[ix, iz]);

                    // Store number of triangles in fine resolution fully contained in a subgrid
                    subGrid.fineTriangleCount[ix, iz] = (fineSubCellCols[ix, iz] - 1) * (fineSubCellRows[ix, iz] - 1) * 2;

                    if (subGrid.isUseMini)
                    {
                        subGrid.coarseIndicesCount[ix, iz] = (coarseSubCellCols[ix, iz] - 1) * (coarseSubCellRows[ix, iz] - 1) * 6;
                        subGrid.coarseVertexCount[ix, iz] = (coarseSubCellCols[ix, iz]) * (coarseSubCellRows[ix, iz]);
                        subGrid.coarseTriangleCount[ix, iz] = (coarseSubCellCols[ix, iz] - 1) * (coarseSubCellRows[ix, iz] - 1) * 2;
                    }
                }
            }

            // allocate Direct X resources
            subGrid.CreateVertexBuffer(device, typeof(UserVertexFormats.PNTvertex), UserVertexFormats.PNTvertex.FVF, decl);
			subGrid.CreateIndexBuffer(device);

            isAlreadyRemoved = false;
		}

		// Will create two attribute tables, one for each level of detail
		public void FillVertexBuffer()
		{
			FillVertexBuffer(false, null);
        }
        //receives an AABB giving out its limits and places out a closed, efficient map around it
        //as well as generating lighting and mini type maps
        public void FillVertexBufferDistantMap(Level level, bool isRemoveInside)
        {
            // This is used to generate mini's
            Vector3[,] vertPositionsFine = new Vector3[numColsFine, numRowsFine];
            Vector3[,] vertNormalsFine = new Vector3[numColsFine, numRowsFine];
            Vector2[,] vertTexCoordsFine = new Vector2[numColsFine, numRowsFine];

            //Create fine resolution vertex buffer
            //size of every point
            float pointsSizeX = 255.0f/(numColsFine - 1);
            float pointsSizeZ = 255.0f/(numRowsFine - 1);
            Vector3 referencePoints = new Vector3();
            // This box covers the world area from the origin to worldXSize by worldZSize. Quads
            // inside it are the ones dropped in this pass.
            AxisAlignedBoundingBox AABBworld =  new AxisAlignedBoundingBox(new Vector3(GameSetup.worldXSize, 0, GameSetup.worldZSize), new Vector3(0, 0, 0));
            
            //fill vertices positions
            for (int i = 0; i < numColsFine; i++)
            {
                for (int j = 0; j < numRowsFine; j++)
                {
                    referencePoints.X = i * pointsSizeX;
                    referencePoints.Z = j * pointsSizeZ;
                    vertPositionsFine[i, j] = level.Map2Level(referencePoints);
                    // Map2Level places X and Z; Y is then replaced by the heightmap value so every
                    // vertex uses model height.
                    vertPositionsFine[i, j].Y = Heightmap(i, j); //override in Y with model Y coordinate
                    vertTexCoordsFine[i, j] = new Vector2(i / (float)(numColsFine - 1), j / (float)(numRowsFine - 1));
                }
            }
            //fill vertices normals
            for (int i = 0; i < numColsFine; i++)
            {
                for (int j = 0; j < numRowsFine; j++)
                {
                    // A face normal is built from the vertex and its +X and +Z neighbours. The
                    // last row and column have no such neighbours and get a straight up normal.
                    if (i < numColsFine - 1 && j < numRowsFine - 1)
                    {
                        //Calculate normal in +z direction (pointing dowards on figure) to get the face normal, normals should point outwards (lighting)
                        vertNormalsFine[i, j] = -FMath.CalcNormal(vertPositionsFine[i, j], vertPositionsFine[i + 1, j]
                            , vertPositionsFine[i, j + 1]);
                    }
                    else
                    {
                        // Otherwise just store upwards normal
                        vertNormalsFine[i, j] = FMath.Up();
                    }
                }
            }
            if (GameSetup.isSmoothNormals == true)
            {
                for (int i = 1; i < numColsFine - 1; i++)
                {
                    for (int j = 1; j < numRowsFine - 1; j++)
                    {
                        // Averages the four face normals of the quads around this vertex. This
                        // loop stops one short of the last row and column.
                        vertNormalsFine[i, j] = (0.25f * (vertNormalsFine[i - 1, j - 1] + vertNormalsFine[i - 1, j] + vertNormalsFine[i, j - 1] + vertNormalsFine[i, j]));
                    }
                }
            }

            //create subgrids
            for (int ix = 0; ix < subGrid.subGridCols; ix++)
            {
                for (int iz = 0; iz < subGrid.subGridRows; iz++)
                {
                    // For this sub grid arrays
                    short[] indices = new short[subGrid.fineIndicesCount[ix, iz]];
                    
                    // Arrays to hold AABB points for each subgrid
                    AxisAlignedBoundingBox AABB = new AxisAlignedBoundingBox();
                    Vector3[] copyFineSubGridVertPositions = new Vector3[subGrid.fineIndicesCount[ix, iz]];
                    Vector3[] copyFineSubGridVertNormals = new Vector3[subGrid.fineVertexCount[ix, iz]];
                    Vector2[] copyFineSubGridVertTexCoords = new Vector2[subGrid.fineVertexCount[ix, iz]];


                    //only grids that hold any indices are filled
                    if (subGrid.fineIndicesCount[ix, iz] > 0)
                    {
                        //create grid arrays
                        int counter = 0;
                        //connect grid
                        for (int i = 0; i < fineSubCellCols[ix, iz]; i++)
                        {
                            //I = global coordinates
                            int I = ix * (numColsFine / subGrid.subGridCols) + i;
                            for (int j = 0; j < fineSubCellRows[ix, iz]; j++)
                            {
                                //J = global coordinates
                                int J = iz * (numRowsFine / subGrid.subGridRows) + j;
                                //place one vertex
                                AABB.CheckForMaxMin(vertPositionsFine[I, J]);
                                copyFineSubGridVertPositions[counter] = vertPositionsFine[I, J];
                                copyFineSubGridVertNormals[counter] = vertNormalsFine[I, J];
                                copyFineSubGridVertTexCoords[counter] = vertTexCoordsFine[I, J];
                                ++counter;
                            }
                        }

                        //now connect vertex positions into triangle strip
                        //one line in global grid is not complete
                        //note, all vertices are in one big array, be sure to create each subgrid correctly
                        //in regard of multiple subgrids
                        int indicesCounter = 0;
                        counter = 0;
                        //-1 make sure, that one line isn't completed as there is none in the original grid
                        for (int i = 0; i < fineSubCellCols[ix, iz] - 1; i++)
                        {
                            for (int j = 0; j < fineSubCellRows[ix, iz] - 1; j++)
                            {
                                //To denote how to create two triangles
                                //The create order will be in line or to the left
                                //Remember direct X refers to vertices differently, locally, but those indices
                                //are afterwards multiplied with a constant, to directly go to the row (beginning) of each element
                                //E.g. from 3x3 arrays (row, colNo) an index would be at [0 1] with index 1
                                //Go to row the same index gives back [0 1 1] as the rows are in one array
                                //now the colum shall be chosen which must be a multiple of the column size in the long array
                                //[0 3 1]
                                //So if a subgrid has the local size 3x3, it is necessary to index it with 3 multiplied by the colum index!!!
                                //This avoids conflicts and extra indices !!!!

                                if (indicesCounter < indices.Length)
                                {
                                    // Vertices were copied column by column, so vertex (i,j) sits
                                    // at j + rows·i. For example, a tile with 65 rows puts (1,0)
                                    // at index 65.
                                    indices[indicesCounter++] = (short)(j + fineSubCellRows[ix, iz] * i);
                                    indices[indicesCounter++] = (short)(j + 1 + fineSubCellRows[ix, iz] * i);
                                    indices[indicesCounter++] = (short)(j + fineSubCellRows[ix, iz] * (i + 1));

                                    indices[indicesCounter++] = (short)(j + fineSubCellRows[ix, iz] * (i + 1));
                                    indices[indicesCounter++] = (short)(j + 1 + fineSubCellRows[ix, iz] * i);
                                    indices[indicesCounter++] = (short)(j + 1 + fineSubCellRows[ix, iz] * (i + 1));

                                    // A quad is dropped only if all six of its corners are inside
                                    // the box in X and Z. Quads that cross the edge are kept.
                                    if (isRemoveInside)
                                    {
                                        // And make sure it is not completely within the no draw box, if it is then don't include in the index buffer
                                        Vector3 p0 = copyFineSubGridVertPositions[indices[indicesCounter - 6]];
                                        Vector3 p1 = copyFineSubGridVertPositions[indices[indicesCounter - 5]];
                                        Vector3 p2 = copyFineSubGridVertPositions[indices[indicesCounter - 4]];
                                        Vector3 p3 = copyFineSubGridVertPositions[indices[indicesCounter - 3]];
                                        Vector3 p4 = copyFineSubGridVertPositions[indices[indicesCounter - 2]];
                                        Vector3 p5 = copyFineSubGridVertPositions[indices[indicesCounter - 1]];
                                        if (AABBworld.IsWithinBox(p0.X, p0.Z) &&
                                            AABBworld.IsWithinBox(p1.X, p1.Z) &&
                                            AABBworld.IsWithinBox(p2.X, p2.Z) &&
                                            AABBworld.IsWithinBox(p3.X, p3.Z) &&
                                            AABBworld.IsWithinBox(p4.X, p4.Z) &&
                                            AABBworld.IsWithinBox(p5.X, p5.Z))
                                        {
                                            indicesCounter -= 6;
                                            counter += 6;			// Store how many vertices were removed
                                        }
                                    }
                                    else
                                    {
                                        // Without removal, the counter is reset for every quad, so
                                        // no count is ever reduced for this tile.
                                        counter = 0;			// So that nothing more will ever be removed from this grid
                                    }
                                }
                            }
                        }

                        // Do only once for each tile: the flag is set once every tile was trimmed
                        if (counter > 0 && isAlreadyRemoved == false)
                        {
                            subGrid.fineIndicesCount[ix, iz] -= counter;			// last 6 indices could have been removed cus of off camera
                            // Each removed quad takes six indices and two triangles, so dividing
                            // the index count by 3 gives the triangles removed.
                            subGrid.fineTriangleCount[ix, iz] -= counter / 3;		// calc triangles used in subgrid
                        }

                        // Now lock and write vert and index buffer
                        subGrid.FillFineVertexBuffer(ix, iz, copyFineSubGridVertPositions, copyFineSubGridVertNormals, copyFineSubGridVertTexCoords);
                        subGrid.FillFineIndexBuffer(ix, iz, indices);

                        // Copy AABB to grid array for culling purposes
                        subGrid.AABB[ix, iz] = AABB;

                    }
                }
            }
            if (isRemoveInside) isAlreadyRemoved = true;	// So that this won't get executed again
        }
        //recieves closed, efficient map
		public void FillVertexBuffer(bool isRemoveThatIsInside, AxisAlignedBoundingBox AABBremove)
		{
            // Coarse array
            int count = 0;
            int jIndex = 0; 
            int kIndex = 0;
			int iCounter = 0;

            // This is used to generate mini's
			Vector3[,] vertPositionsFine = new Vector3[numColsFine, numRowsFine];
			Vector3[,] vertNormalsFine = new Vector3[numColsFine, numRowsFine];
			Vector2[,] vertTexCoordsFine = new Vector2[numColsFine, numRowsFine];
			
            Vector3[,] vertPositionsCoarse = new Vector3[numColsCoarse, numRowsCoarse];
            Vector3[,] vertNormalsCoarse = new Vector3[numColsCoarse, numRowsCoarse];
            Vector2[,] vertTexCoordsCoarse = new Vector2[numColsCoarse, numRowsCoarse];

            //Create fine resolution vertex buffer
            //fill vertices positions
            for (int i = 0; i < numColsFine; i++)
            {
                for (int j = 0; j < numRowsFine; j++)
                {
                    // The world position is grid index times spacing plus offset. This makes point
                    // (numColsFine-1) land at offsetX+sizeX.
                    vertPositionsFine[i, j] = new Vector3(i * dx + offsetX, Heightmap(i, j), j * dz + offsetZ);
                    vertTexCoordsFine[i, j] = new Vector2(i / (float)(numColsFine - 1), j / (float)(numRowsFine - 1));
                }
            }



            // Sub sample the regular grid above to a coarse one here
            count = 0;
            jIndex = 0;
            kIndex = 0;
            iCounter = 0;

            // count and jIndex advance once every coarseDivider fine steps. This copies fine
            // points 0, d, 2d, … into coarse slots 0, 1, 2, …
            for (int i = 0; i < numColsFine; i++)
            {
                jIndex = 0;
                int kCounter = 0;
                for (int j = 0; j < numRowsFine; j++)
                {
                    if (kCounter == 0 && iCounter == 0)
                    {
                        vertPositionsCoarse[count, jIndex] = vertPositionsFine[i, j];
                        vertTexCoordsCoarse[count, jIndex] = vertTexCoordsFine[i, j];
                        jIndex++;
                    }
                    kCounter++;
                    if (kCounter == coarseDivider)
                        kCounter = 0;
                }
                iCounter++;
                if (iCounter == coarseDivider)
                {
                    count++;
                    iCounter = 0;
                }
            }

            // Complete the rest of the mini grid (right and bottom edges)
            count = 0;
            jIndex = 0;
            kIndex = 0;

            // The last coarse row and column are taken from the last fine row and column. The edge
            // then closes even when the fine size is not a multiple of coarseDivider. For example,
            // 256 fine with divider 4 puts fine 255 in coarse slot 64.
            for (int i = 0; i < numColsFine; i += coarseDivider)
            {
                vertPositionsCoarse[count, numRowsCoarse - 1] = vertPositionsFine[i, numRowsFine - 1];
                vertTexCoordsCoarse[count, numRowsCoarse - 1] = vertTexCoordsFine[i, numRowsFine - 1];
                count++;
            }

            for (int j = 0; j < numRowsFine; j += coarseDivider)
            {
                vertPositionsCoarse[numColsCoarse - 1, kIndex] = vertPositionsFine[numColsFine - 1, j];
                vertTexCoordsCoarse[numColsCoarse - 1, kIndex] = vertTexCoordsFine[numColsFine - 1, j];
                kIndex++;
            }
            // The far corner is in neither loop.
            vertPositionsCoarse[numColsCoarse - 1, numRowsCoarse - 1] = vertPositionsFine[numColsFine - 1, numRowsFine - 1];
            vertTexCoordsCoarse[numColsCoarse - 1, numRowsCoarse - 1] = vertTexCoordsFine[numColsFine - 1, numRowsFine - 1];


            //generate normals
            for (int i = 0; i < numColsFine; i++)
            {
                for (int j = 0; j < numRowsFine; j++)
                {
                    if (i < numColsFine - 1 && j < numRowsFine - 1)
                    {
                        //Calculate normal in +z direction (pointing dowards on figure) to get the face normal, normals should point outwards (lighting)
                        vertNormalsFine[i, j] = -FMath.CalcNormal(vertPositionsFine[i, j], vertPositionsFine[i + 1, j]
                            , vertPositionsFine[i, j + 1]);
                    }
                    else
                    {
                        // Otherwise just store upwards normal
                        vertNormalsFine[i, j] = FMath.Up();
                    }
                }
            }
            if (GameSetup.isSmoothNormals)
            {
                // Here smoothing runs up to the last row and column, unlike the distant-map
                // version.
                for (int i = 1; i < numColsFine; i++)
                {
                    for (int j = 1; j < numRowsFine; j++)
                    {
                        vertNormalsFine[i, j] = (0.25f * (vertNormalsFine[i - 1, j - 1] + vertNormalsFine[i - 1, j] + vertNormalsFine[i, j - 1] + vertNormalsFine[i, j]));
                    }
                }
            }

            //generate mini normals for other sub grids
            count = 0;
            jIndex = 0;
            kIndex = 0;
            iCounter = 0;

            for (int i = 0; i < numColsFine; i++)
            {
                jIndex = 0;
                int kCounter = 0;
                for (int j = 0; j < numRowsFine; j++)
                {
                    if (kCounter == 0 && iCounter == 0)
                    {
                        vertNormalsCoarse[count, jIndex] = vertNormalsFine[i, j];
                        jIndex++;
                    }
                    kCounter++;
                    if (kCounter == coarseDivider)
                        kCounter = 0;
                }
                iCounter++;
                if (iCounter == coarseDivider)
                {
                    count++;
                    iCounter = 0;
                }
            }


			// Complete the rest of the mini grid (right and bottom edges)
			count = 0;
			jIndex = 0;
			kIndex = 0;

			for (int i = 0; i < numColsFine; i+=coarseDivider)
            {
                vertNormalsCoarse[count, numRowsCoarse - 1] = vertNormalsFine[i, numRowsFine - 1];
                count++;
            }

            for (int j = 0; j < numRowsFine; j += coarseDivider)
            {
                vertNormalsCoarse[numColsCoarse - 1, kIndex] = vertNormalsFine[numColsFine - 1, j];
                kIndex++;
            }
            vertNormalsCoarse[numColsCoarse - 1, numRowsCoarse - 1] = vertNormalsFine[numColsFine - 1, numRowsFine - 1];


            //create subgrids
            for (int ix = 0; ix < subGrid.subGridCols; ++ix)
            {

                for (int iz = 0; iz < subGrid.subGridRows; ++iz)
                {
                    // For this sub grid arrays
                    short[] indices = new short[subGrid.fineIndicesCount[ix, iz]];

                    // Arrays to hold AABB points for each subgrid
                    AxisAlignedBoundingBox AABB = new AxisAlignedBoundingBox();
                    Vector3[] vertP = new Vector3[subGrid.fineIndicesCount[ix, iz]];
                    Vector3[] vertN = new Vector3[subGrid.fineVertexCount[ix, iz]];
                    Vector2[] vertT = new Vector2[subGrid.fineVertexCount[ix, iz]];

                    //create grid arrays
                    int counter = 0;
                    //connect grid
                    for (int i = 0; i < fineSubCellCols[ix, iz]; i++)
                    {
                        //I = global coordinates
                        int I = ix * (numColsFine / subGrid.subGridCols) + i;
                        for (int j = 0; j < fineSubCellRows[ix, iz]; j++)
                        {
                            //J = global coordinates
                            int J = iz * (numRowsFine / subGrid.subGridRows) + j;
                            //place one vertex
                            AABB.CheckForMaxMin(vertPositionsFine[I, J]);
                            vertP[counter] = vertPositionsFine[I, J];
                            vertN[counter] = vertNormalsFine[I, J];

                            vertT[counter] = vertTexCoordsFine[I, J];
                            ++counter;
                        }
                    }

                    //now connect vertex positions into triangle strip
                    //one line in global grid is not complete
                    //note, all vertices are in one big array, be sure to create each subgrid correctly
                    //in regard of multiple subgrids
                    int indicesCounter = 0;
                    counter = 0;
                    //-1 make sure, that one line isn't completed as there is none in the original grid
                    for (int i = 0; i < fineSubCellCols[ix, iz] - 1; i++)
                    {
                        for (int j = 0; j < fineSubCellRows[ix, iz] - 1; j++)
                        {
                            //To denote how to create two triangles
                            //The create order will be in line or to the left
                            //Remember direct X refers to vertices differently, locally, but those indices
                            //are afterwards multiplied with a constant, to directly go to the row (beginning) of each element
                            //E.g. from 3x3 arrays (row, colNo) an index would be at [0 1] with index 1
                            //Go to row the same index gives back [0 1 1] as the rows are in one array
                            //now the colum shall be chosen which must be a multiple of the column size in the long array
                            //[0 3 1]
                            //So if a subgrid has the local size 3x3, it is necessary to index it with 3 multiplied by the colum index!!!
                            //This avoids conflicts and extra indices !!!!

                            //default
                            indices[indicesCounter++] = (short)(j + fineSubCellRows[ix, iz] * i);
                            indices[indicesCounter++] = (short)(j + 1 + fineSubCellRows[ix, iz] * i);
                            indices[indicesCounter++] = (short)(j + fineSubCellRows[ix, iz] * (i + 1));

                            indices[indicesCounter++] = (short)(j + fineSubCellRows[ix, iz] * (i + 1));
                            indices[indicesCounter++] = (short)(j + 1 + fineSubCellRows[ix, iz] * i);
                            indices[indicesCounter++] = (short)(j + 1 + fineSubCellRows[ix, iz] * (i + 1));

                            if (isRemoveThatIsInside)
                            {
                                // And make sure it is not completely within the no draw box, if it is then don't include in the index buffer
                                Vector3 p0 = vertP[indices[indicesCounter - 6]];
                                Vector3 p1 = vertP[indices[indicesCounter - 5]];
                                Vector3 p2 = vertP[indices[indicesCounter - 4]];
                                Vector3 p3 = vertP[indices[indicesCounter - 3]];
                                Vector3 p4 = vertP[indices[indicesCounter - 2]];
                                Vector3 p5 = vertP[indices[indicesCounter - 1]];
                                if (AABBremove.IsWithinBox(p0.X, p0.Z) && 
									AABBremove.IsWithinBox(p1.X, p1.Z) &&
                                    AABBremove.IsWithinBox(p2.X, p2.Z) &&
                                    AABBremove.IsWithinBox(p3.X, p3.Z) &&
                                    AABBremove.IsWithinBox(p4.X, p4.Z) &&
                                    AABBremove.IsWithinBox(p5.X, p5.Z))
                                {
                                    indicesCounter -= 6;
                                    counter += 6;			// Store how many vertices were removed

                                }
                            }
                        }
                    }

                    // The counts are trimmed by the quads dropped, so drawing uses only the part
                    // of the index buffer that was filled.
                    if (isRemoveThatIsInside && counter > 0)
                    {
						// Seems to be culling the right thing, more detailed test would be better... but ok for now....
                        subGrid.fineIndicesCount[ix, iz] -= counter;			// last 6 indices could have been removed cus of off camera
                        subGrid.fineTriangleCount[ix, iz] -= counter/3;		// calc triangles used in subgrid
                    }

                    // Now lock and write vert and index buffer
                    subGrid.FillFineVertexBuffer(ix, iz, vertP, vertN, vertT);
                    subGrid.FillFineIndexBuffer(ix, iz, indices);

                    // Copy AABB to grid array for culling purposes
                    subGrid.AABB[ix, iz] = AABB;
                }
            }


            // Create the mini grid
            if (subGrid.isUseMini)
            {
                // Now allocate, lock desired sub grid regions, copy and unlock
                for (int ix = 0; ix < subGrid.subGridCols; ix++)
                {
                    for (int iz = 0; iz < subGrid.subGridRows; iz++)
                    {
                        // For this sub grid arrays
                        short[] indices = new short[subGrid.coarseIndicesCount[ix, iz]];

                        // Arrays to hold AABB points for each subgrid
                        AxisAlignedBoundingBox AABB = new AxisAlignedBoundingBox();
                        Vector3[] copyCoarseSubGridVertPositions = new Vector3[subGrid.coarseVertexCount[ix, iz]];
                        Vector3[] copyCoarseSubGridVertNormals = new Vector3[subGrid.coarseVertexCount[ix, iz]];
                        Vector2[] copyCoarseSubGridVertTexCoords = new Vector2[subGrid.coarseVertexCount[ix, iz]];

                        //create grid arrays
                        int counter = 0;
                        //connect grid
                        for (int i = 0; i < coarseSubCellCols[ix, iz]; i++)
                        {
                            //I = global coordinates
                            int I = ix * (numColsCoarse / subGrid.subGridCols) + i;
                            for (int j = 0; j < coarseSubCellRows[ix, iz]; j++)
                            {
                                //J = global coordinates
                                int J = iz * (numRowsCoarse / subGrid.subGridRows) + j;
                                //place one vertex
                                AABB.CheckForMaxMin(vertPositionsCoarse[I, J]);
                                copyCoarseSubGridVertPositions[counter] = vertPositionsCoarse[I, J];
                                copyCoarseSubGridVertNormals[counter] = vertNormalsCoarse[I, J];
                                copyCoarseSubGridVertTexCoords[counter] = vertTexCoordsCoarse[I, J];
                                ++counter;
                            }
                        }

                        //now connect vertex positions into triangle strip
                        //one line in global grid is not complete
                        //note, all vertices are in one big array, be sure to create each subgrid correctly
                        //in regard of multiple subgrids
                        counter = 0;
                        //-1 make sure, that one line isn't completed as there is none in the original grid
                        for (int i = 0; i < coarseSubCellCols[ix, iz] - 1; i++)
                        {
                            for (int j = 0; j < coarseSubCellRows[ix, iz] - 1; j++)
                            {
                                //To denote how to create two triangles
                                //The create order will be in line or to the left
                                //Remember direct X refers to vertices differently, locally, but those indices
                                //are afterwards multiplied with a constant, to directly go to the row (beginning) of each element
                                //E.g. from 3x3 arrays (row, colNo) an index would be at [0 1] with index 1
                                //Go to row the same index gives back [0 1 1] as the rows are in one array
                                //now the colum shall be chosen which must be a multiple of the column size in the long array
                                //[0 3 1]
                                //So if a subgrid has the local size 3x3, it is necessary to index it with 3 multiplied by the colum index!!!
                                //This avoids conflicts and extra indices !!!!

                                indices[counter++] = (short)(j + coarseSubCellRows[ix, iz] * i);
                                indices[counter++] = (short)(j + 1 + coarseSubCellRows[ix, iz] * i);
                                indices[counter++] = (short)(j + coarseSubCellRows[ix, iz] * (i + 1));

                                indices[counter++] = (short)(j + coarseSubCellRows[ix, iz] * (i + 1));
                                indices[counter++] = (short)(j + 1 + coarseSubCellRows[ix, iz] * i);
                                indices[counter++] = (short)(j + 1 + coarseSubCellRows[ix, iz] * (i + 1));
                            }
                        }

                        // Now lock and write vert and index buffer
                        subGrid.FillCoarseVertexBuffer(ix, iz, copyCoarseSubGridVertPositions, copyCoarseSubGridVertNormals, copyCoarseSubGridVertTexCoords);
                        subGrid.FillCoarseIndexBuffer(ix, iz, indices);

                        // Copy AABB to grid array for culling purposes
                        subGrid.AABB[ix, iz] = AABB;
                    }
                }
            }
		}	// End FillVertexBuffer

		

		// Change ground and haze modifiers from keyboard input
		public void ChangeModifiers(KeyboardState state, float dt, LightProperties light)
		{
			// A null state means no keyboard data this frame, and nothing changes.
			if (state == null)	// In case cooperative level not restored
				return;
			
			if (state[Key.H])
			{
				if (state[Key.LeftShift])
				{
					// The rates are multiplied by dt, so holding a key changes the value at a
					// fixed rate per unit of time whatever the frame rate. Holding Shift reverses
					// the direction.
					light.hazeHeightLevel += 100.0f * dt;
					light.hazeHeightMenu += 100f * dt;
				}
				else
				{
					light.hazeHeightLevel -= 100.0f * dt;
					light.hazeHeightMenu -= 100f * dt;
				}
				// The flag tells the caller to push the new values to the effect.
				isGroundModifiersHasChanged = true;
			}

			// T and Y change the same haze density at rates ten times apart, as a fine and a
			// coarse adjustment.
			if (state[Key.T])
			{
				if (state[Key.LeftShift])
				{
					light.hazeDensityLevel += 0.0001f * dt;
					light.hazeDensityMenu += 0.0001f * dt;
				}
				else
				{
					light.hazeDensityLevel -= 0.0001f * dt;
					light.hazeDensityMenu -= 0.0001f * dt;
				}
				isGroundModifiersHasChanged = true;
			}
            
			if (state[Key.Y])
			{             
				if (state[Key.LeftShift])
				{
					light.hazeDensityLevel += 0.001f * dt;
					light.hazeDensityMenu += 0.001f * dt;
				}
				else
				{
					light.hazeDensityLevel -= 0.001f * dt;
					light.hazeDensityMenu -= 0.001f * dt;
				}
				isGroundModifiersHasChanged = true;
			}
            
			// Snow
			if (state[Key.NumPad1])
			{
				// For ground constants, Shift decreases the value, while for haze Shift increases
				// it.
				if (state[Key.LeftShift])
					snowK -= 0.9f * dt;
				else
					snowK += 0.9f * dt;
                
				isGroundModifiersHasChanged = true;
			}
			if (state[Key.NumPad2])
			{
				if (state[Key.LeftShift])
					snowM -= 0.05f * dt;
				else
					snowM += 0.05f * dt;
                
				isGroundModifiersHasChanged = true;
			}
			
			// Grass
			if (state[Key.NumPad4])
			{
				if (state[Key.LeftShift])
					grassK -= 0.9f * dt;
				else
					grassK += 0.9f * dt;
                
				isGroundModifiersHasChanged = true;
			}
			if (state[Key.NumPad5])
			{
				if (state[Key.LeftShift])
					grassM -= 0.05f * dt;
				else
					grassM += 0.05f * dt;
                
				isGroundModifiersHasChanged = true;
			}
			
			// Beach
			if (state[Key.NumPad7])
			{
				if (state[Key.LeftShift])
					beachK -= 0.9f * dt;
				else
					beachK += 0.9f * dt;
                
				isGroundModifiersHasChanged = true;
			}
			if (state[Key.NumPad8])
			{
				if (state[Key.LeftShift])
					beachM -= 0.05f * dt;
				else
					beachM += 0.05f * dt;
                
				isGroundModifiersHasChanged = true;
			}
			// Slope based texture's light constants
            
			// Snow
			if (state[Key.Add])
			{
				if (state[Key.LeftShift])
					snowSlopeK -= 0.9f * dt;
				else
					snowSlopeK += 0.9f * dt;
                
				isGroundModifiersHasChanged = true;
			}
			if (state[Key.Subtract])
			{
				if (state[Key.LeftShift])
					snowSlopeM -= 0.05f * dt;
				else
					snowSlopeM += 0.05f * dt;
                
				isGroundModifiersHasChanged = true;
			}
			
			// Grass
			if (state[Key.NumPad9])
			{
				if (state[Key.LeftShift])
					grassSlopeK -= 0.9f * dt;
				else
					grassSlopeK += 0.9f * dt;
                
				isGroundModifiersHasChanged = true;
			}
			if (state[Key.NumPad6])
			{
				if (state[Key.LeftShift])
					grassSlopeM -= 0.05f * dt;
				else
					grassSlopeM += 0.05f * dt;
                
				isGroundModifiersHasChanged = true;
			}
		}


		// Update variables in effect file that change over time
		public void UpdateEffectGroundModifiers()
		{
			// These effect parameter names must match the variables in the ground shader.
			subGrid.effect.SetValue("snowK", snowK);
			subGrid.effect.SetValue("snowM", snowM);

			subGrid.effect.SetValue("grassK", grassK);
			subGrid.effect.SetValue("grassM", grassM);

			subGrid.effect.SetValue("beachK", beachK);
			subGrid.effect.SetValue("beachM", beachM);

			subGrid.effect.SetValue("snowSlopeK", snowSlopeK);
			subGrid.effect.SetValue("snowSlopeM", snowSlopeM);
			subGrid.effect.SetValue("grassSlopeK", grassSlopeK);
			subGrid.effect.SetValue("grassSlopeM", grassSlopeM);
		}


        // Update variable in effect file for special case in level editor
        public void UpdateEffectWorldPos(Camera camera, Vector3 posModifier)
        {
            // World Position 
            // Used to only render ground outside of some bound
            subGrid.effect.SetValue("viewProj", Matrix.Translation(posModifier) * camera.viewProj);
        }

		// Update variables in effect file that don't change over time
		public void UpdateEffect(Camera camera, LightProperties light)
		{
			//*************************************
			// To be done only once per strip
			subGrid.effect.SetValue("viewProj", camera.viewProj);
			//*************************************

			
            // Ambient component
			float ambient = 0.20f;
			subGrid.effect.SetValue("ambientComponent", ambient);


			// Slot 3 is bound to the snow texture, so the order of surfaceTexNames passed to
			// LoadTextures matters.
			subGrid.effect.SetValue("tex0", surfaceTex[0]);
			subGrid.effect.SetValue("tex1", surfaceTex[1]);
			subGrid.effect.SetValue("tex2", surfaceTex[2]);
			subGrid.effect.SetValue("texSnow", surfaceTex[3]);

			subGrid.effect.SetValue("colorDepthFactor", 1.0f);
			subGrid.effect.SetValue("colorDeepWater", deepWaterColor);


			subGrid.effect.SetValue("maxHeight", maxHeight);
			subGrid.effect.SetValue("tileScale", textureTileScale);

			
			subGrid.effect.SetValue("eyePos", FMath.Vector3To4Pos(camera.pos));

			// Normalize is only applied to the first 3
			Vector4 tempLightVec = new Vector4(light.lightVec.X, light.lightVec.Y, light.lightVec.Z, 0);
			tempLightVec.Normalize();
			subGrid.effect.SetValue("lightVec", tempLightVec);
			
			subGrid.effect.SetValue("fogColor", light.fogColor);
			subGrid.effect.SetValue("fogStart", light.fogStart);
			subGrid.effect.SetValue("fogRange", light.fogRange);
			
			subGrid.effect.SetValue("A", light.hazeDensity);
			subGrid.effect.SetValue("H", light.hazeHeight);
			
			subGrid.effect.SetValue("hazeColor", light.hazeColor);
			
			// Under water the ground is tinted by the ambient colour instead of the diffuse
			// colour.
			if (light.isUnderWater)
				subGrid.effect.SetValue("colorMod", light.ambient);
			else
				subGrid.effect.SetValue("colorMod", light.diffuse);
			
			subGrid.effect.SetValue("alphaFactor", 1.0f);

			// The water level is sent both as a fraction of world height and as an absolute value.
			subGrid.effect.SetValue("waterHeight", GameSetup.waterHeight / GameSetup.worldHeight);
			subGrid.effect.SetValue("waterHeightAbs", GameSetup.waterHeight);


		}	// End UpdateEffect

		
		public void DrawGroundMap(Device device, Counter counter)
		{
			subGrid.DrawSubGrid(device, counter);
        }


        // ****************** Collision Stuff ******************************

        // Return indices and fractional parts indices
        // Return value tells you if it is outside bounds
        public bool FindIndexMapCoords(float xMap, float zMap, out int ix0, out int iz0,
                                       out float fracX, out float fracZ)
        {
            bool outOfBounds = false;

            // NOTE ONLY TO BE USED WITH MAP READY FOR HEIGHT EDITOR
            // So it gets y value of the 3 surrounding points
            // Values passed in must be 0->255
            // Convert to 0->1
            float xx = xMap / 255;
            float zz = zMap / 255;

            // Convert to 0->heightmapsizes
            float gridX = xx * ((float)numColsFine - 1);
            float gridZ = zz * ((float)numRowsFine - 1);

            // Get integer indices
            ix0 = (int)gridX;
            iz0 = (int)gridZ;

            // Error checking
            if (ix0 < 0)
            {
                outOfBounds = true;
                ix0 = 0;
            }
            if (ix0 > numColsFine - 2)
            {
                outOfBounds = true;
                ix0 = (numColsFine - 2);
            }
            if (iz0 < 0)
            {
                outOfBounds = true;
                iz0 = 0;
            }
            if (iz0 > numRowsFine - 2)
            {
                outOfBounds = true;
                iz0 = (numRowsFine - 2);
            }

            // Compute fraction
            fracX = gridX - ix0;
            fracZ = gridZ - iz0;

            return outOfBounds;
        }	// End FindIndexMapCoords

        // Return indices and fractional parts indices
        // Return value tells you if it is outside bounds
        public bool FindIndex(float x, float z, out int ix0, out int iz0,
                                       out float fracX, out float fracZ)
        {
            bool outOfBounds = false;

            // 1st part
            // Convert world coordinates to heightmap 0-1 values
            // Then convert that 0-1 value back into indices (0->heightmapsizes)
            // Then take ints so we can get 4 points (2 triangles) surrounding it
            float relX = x / sizeX;
            // The world position is divided by the full map size with no offsetX or offsetZ
            // subtracted, so the map is taken to start at world origin. For example, x = sizeX
            // lands on index numColsFine-1 and is clamped into the last cell with frac 1.
            float relZ = z / sizeZ;
            float gridX = relX * ((float)numColsFine - 1);
            float gridZ = relZ * ((float)numRowsFine - 1);
            ix0 = (int)gridX;
            iz0 = (int)gridZ;

            // Error checking
            if (ix0 < 0)
            {
                outOfBounds = true;
                ix0 = 0;
            }
            if (ix0 > numColsFine - 2)
            {
                outOfBounds = true;
                ix0 = (numColsFine - 2);
            }
            if (iz0 < 0)
            {
                outOfBounds = true;
                iz0 = 0;
            }
            if (iz0 > numRowsFine - 2)
            {
                outOfBounds = true;
                iz0 = (numRowsFine - 2);
            }

            // Need float to determine which triangle to test if in
            fracX = gridX - ix0;
            fracZ = gridZ - iz0;

            return outOfBounds;
        }	// End FindIndex

        // Gets ground plane at world coordinate
        public Plane PlaneGround(float x, float z, out bool outOfBounds)
        {
            Plane returnValue;
            float fracX, fracZ;
            int ix0, iz0;

            // When the point is off the map, an empty Plane is returned and outOfBounds tells the
            // caller not to use it.
            outOfBounds = FindIndex(x, z, out ix0, out iz0, out fracX, out fracZ);

            // Get heights out of heightmap based on index
            if (outOfBounds)
                returnValue = new Plane();// Then pass back plane to test against (this shouldn't happen any more)
            // p0 --- p1
            // |  / | 
            // | /  |
            // p2 --- p3
            else	// Get height map array slots surrounding the point under consideration
            {
                int ix1, iz1;
                int ix3 = ix0 + 1;
                int iz3 = iz0 + 1;

                // Need frac parts to determine which triangle the point is in
                // 2 trianges  defined by p0,p1,p2 and p1,p2,p3
                if (fracX < fracZ)
                {
                    ix1 = ix0;
                    iz1 = iz0 + 1;
                }
                else
                {
                    ix1 = ix0 + 1;
                    iz1 = iz0;
                }

                // Plane defined as normal n and distance d
                // Ax + By + Cz + d = 0
                // Get three points of the triangle as specified above and then get
                // height values for each of them to solve for the plane equation
                // Fill temporary variables p0,p1,p2 declared above
                p0.X = ix0;
                p0.Y = Heightmap(ix0, iz0);
                p0.Z = iz0;

                p1.X = ix1;
                p1.Y = Heightmap(ix1, iz1);
                p1.Z = iz1;

                p2.X = ix3;
                p2.Y = Heightmap(ix3, iz3);
                p2.Z = iz3;

                // Solve for plane equation Ax+By+Cz+D=0 rom 3 points
                returnValue = Plane.FromPoints(p0, p1, p2);

                // Normalize so that Ax+By+Cz+D=0 where A^2+B^2+C^2=1
                returnValue.Normalize();
            }

            // Return the plane
            return returnValue;
        }	// End PlaneGround





        // ********** Height functions *********** //

        // Return height based on passed in coordinate (x,z)
        public float Height(float x, float z)
        {
            float returnValue;

            // 1st part
            // Convert world coordinates to map 0-1 values
            // Then convert that 0-1 value back into indices (0->numFineCols, numFineRows)
            // Then take ints so we can get 4 points (2 triangles) surrounding it
            float relX = x / sizeX;
            float relZ = z / sizeZ;
            float gridX = relX * ((float)numColsFine - 1);
            float gridZ = relZ * ((float)numRowsFine - 1);
            int ix0 = (int)gridX;
            int iz0 = (int)gridZ;

            // Error checking
            if (ix0 < 0) ix0 = 0;
            // Clamping to numColsFine-2 keeps ix0+1 a valid column. A point past the far edge
            // keeps its full index, so fracX goes above 1 and the plane of the last cell is
            // extended outward rather than clamped.
            if (ix0 > numColsFine - 2) ix0 = (numColsFine - 2);
            if (iz0 < 0) iz0 = 0;
            if (iz0 > numRowsFine - 2) iz0 = (numRowsFine - 2);

            // Need float to determine which triangle to test if in
            float fracX = gridX - ix0;
            float fracZ = gridZ - iz0;

            int ix1, iz1;
            int ix3 = ix0 + 1;
            int iz3 = iz0 + 1;

            // Need frac parts to determine which triangle the point is in
            // 2 trianges  defined by p0,p1,p2 and p1,p2,p3
            if (fracX < fracZ)
            {
                ix1 = ix0;
                iz1 = iz0 + 1;
            }
            else
            {
                ix1 = ix0 + 1;
                iz1 = iz0;
            }

            // Plane defined as normal n and distance d
            // Ax + By + Cz + d = 0
            // Get three points of the triangle as specified above and then get
            // height values for each of them to solve for the plane equation
            // Use member point class, save some cycles
            // p0---p1
            // |  / | 
            // | /  |
            // p2---p3
            p0.X = ix0;
            p0.Y = Heightmap(ix0, iz0);
            p0.Z = iz0;

            p1.X = ix1;
            p1.Y = Heightmap(ix1, iz1);
            p1.Z = iz1;

            p2.X = ix3;
            p2.Y = Heightmap(ix3, iz3);
            p2.Z = iz3;

            // Solve for plane equation d+Ax+By+Cz=0 from 3 points
            // Which plane?
            // Normally only need ground plane points
            // Clipping plane is solved for in ClipPlane function
            plane = Plane.FromPoints(p0, p1, p2);

            // Normalize so that d+Ax+By+Cz=0 where A^2+B^2+C^2=1
            plane.Normalize();

            // Using plane equation, solve for 'y' coordinate
            // Need this 'y' for elevating the camera so that it is not stuck in the ground
            returnValue = -(plane.D + gridX * plane.A + gridZ * plane.C) / plane.B;

            return returnValue;

        }	// End Height



        // Get height based on heightmap coordinates
        public float HeightMapCoords(float xMap, float zMap)
        {
            float returnValue;

            // NOTE ONLY TO BE USED WITH MAP READY FOR HEIGHT EDITOR
            // So it gets y value of the 3 surrounding points
            // Values passed in must be 0->255
            // Convert to 0->1
            float xx = xMap / 255;
            float zz = zMap / 255;

            // Convert to 0->heightmapsizes
            float gridX = xx * ((float)numColsFine - 1);
            float gridZ = zz * ((float)numRowsFine - 1);

            // Get integer indices
            int ix0 = (int)gridX;
            int iz0 = (int)gridZ;

            // Error checking
            if (ix0 < 0)
                ix0 = 0;
            if (ix0 > numColsFine - 2)
                ix0 = (numColsFine - 2);
            if (iz0 < 0)
                iz0 = 0;
            if (iz0 > numRowsFine - 2)
                iz0 = (numRowsFine - 2);

            // Compute fraction
            float fracX = gridX - ix0;
            float fracZ = gridZ - iz0;

            // The quad is split in 2 triangles      
            int ix1, iz1;
            int ix3 = ix0 + 1;
            int iz3 = iz0 + 1;

            // Need frac parts to determine which triangle the point is in
            // 2 trianges  defined by p0,p1,p2 and p1,p2,p3
            if (fracX < fracZ)
            {
                ix1 = ix0;
                iz1 = iz0 + 1;
            }
            else
            {
                ix1 = ix0 + 1;
                iz1 = iz0;
            }

            // Plane defined as normal n and distance d
            // Ax + By + Cz + d = 0
            // Get three points of the triangle as specified above and then get
            // height values for each of them to solve for the plane equation
            // Use member point class, save some cycles
            // p0---p1
            // |  / | 
            // | /  |
            // p2---p3
            p0.X = ix0;
            p0.Y = Heightmap(ix0, iz0);
            p0.Z = iz0;

            p1.X = ix1;
            p1.Y = Heightmap(ix1, iz1);
            p1.Z = iz1;

            p2.X = ix3;
            p2.Y = Heightmap(ix3, iz3);
            p2.Z = iz3;

            // Solve for plane equation d+Ax+By+Cz=0 from 3 points
            // Which plane?
            // Normally only need ground plane points
            // Clipping plane is solved for in ClipPlane function
            plane = Plane.FromPoints(p0, p1, p2);

            // Normalize so that d+Ax+By+Cz=0 where A^2+B^2+C^2=1
            plane.Normalize();

            // Using plane equation, solve for 'y' coordinate
            // Need this 'y' for elevating the camera so that it is not stuck in the ground
            returnValue = -(plane.D + gridX * plane.A + gridZ * plane.C) / plane.B;

            return returnValue;

        }	// End HeightMapCoords

    }
}
