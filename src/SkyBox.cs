/*
 * Builds and draws a sky dome around the camera: an ellipsoid yRadius high and xzRadius wide, made
 * of stacks + 1 rings of slices points with a pole point below and above. CalcSphere fills grid
 * and the pole points, CreateVertexBuffer allocates the device buffers, and FillVertexBuffer
 * copies the points in ring order and writes indices that fan from each pole and join neighbouring
 * rings. UpdateEffect sets the camera-centred transform and the sun-dependent shader values from
 * CalcSkyArgs, and DrawSky renders the mesh through the effect. The calls need that order, with
 * CreateEffect before UpdateEffect and UpdateEffect before each DrawSky.
 */
using System;
using System.Windows.Forms;
using Microsoft.DirectX;
using Microsoft.DirectX.Direct3D;

namespace RollinCoaster
{
    public class SkyBox
    {
        /// <summary>
        /// The dome reaches ±yRadius at its poles and xzRadius horizontally at the equator, so with
        /// the defaults it is ten times wider than tall.
        /// </summary>
        public float yRadius, xzRadius;
        /// <summary>
        /// These are only turned into array sizes and counts in the constructor, so changing them
        /// afterwards leaves grid and the buffer sizes out of step.
        /// </summary>
        public int
            stacks, slices;
        /// <summary>
        /// Indexed as grid[ring, column], with ring 0 lowest; CalcSphere fills it and
        /// FillCubeVertexBuffer copies it ring by ring.
        /// </summary>
        public Vector3[,] grid;
        public Vector2[,] texCoord;	// -> CreateVertexBuffer -> DrawSky: Texturkoordinaten für Gitternetz
        /// <summary>
        /// Pole points that go before ring 0 and after the last ring in the vertex buffer.
        /// </summary>
        public Vector3 gridCapTop, gridCapBottom;
        public Vector2 texCapTop, texCapBottom;
        /// <summary>
        /// Set by LoadTexture; stays null if loading fails.
        /// </summary>
        public CubeTexture cube;
        public Texture texture;
        public Effect effect;

        public Type vertexType;                 // CreateVertexBuffer
        public VertexFormats vertexFormat;
        public VertexElement[] elements;
        public VertexDeclaration vertexDeclaration;
        public VertexBuffer vertexBuffer;

        private int vertexCount; 		// -> CreateVertexBuffer: Anzahl der Eckpunkte im VB
        private int triangleCount; 		// -> CreateVertexBuffer: Anzahl der auszugebenen Dreiecke
        public IndexBuffer indexBuffer;
        private int indicesCount; 	// Anzahl der Punkte im IB (Reihenfolge der Benutzung von VB für Dreiecke)

        /// <summary>
        /// With 6 stacks and 10 slices: 7*10+2 = 72 vertices, 6*10*2 triangles between rings plus
        /// 10 per pole fan = 140 triangles, 420 indices.
        /// </summary>
        public SkyBox()
        {
            yRadius = 10000;
            xzRadius = 100000;
            slices = 10;
            stacks = 6;
            grid = new Vector3[stacks + 1, slices];
            texCoord = new Vector2[stacks + 1, slices];
            vertexCount = (stacks + 1) * slices + 2;
            triangleCount = (stacks * slices) * 2 + 2 * slices;
            indicesCount = 3 * triangleCount;

            // Position-only layout, so each vertex carries only its position.
            vertexType = typeof(UserVertexFormats.Position);
            vertexFormat = UserVertexFormats.Position.FVF;
            elements = UserVertexFormats.Position.elements;

            effect = null;
            cube = null;
            vertexDeclaration = null;
        }

        public void CalcSphere()
        {
            float fraction, latitude, longitude, texV, v;
            int i, j;

            for (i = 0; i <= stacks; i++)	// alle Höhen
            {
                // Offsets i by one and divides by stacks + 2 so rings sit strictly between the
                // poles: i = 0 gives 1/8 and latitude -3π/8, i = 6 gives 7/8 and +3π/8, leaving
                // ±π/2 to the caps.
                fraction = (i + 1) / (float)(stacks + 2);
                latitude = FMath.PI * fraction - FMath.PI / 2;
                // texV runs from 0 at the horizon (i = 3 gives latitude 0) to 0.75 at the top
                // ring; every ring below the horizon gets 1.
                if (latitude >= 0)
                    texV = latitude / (FMath.PI / 2);
                else
                    texV = 1;
                for (j = 0; j < slices; j++)	// alle 360°
                {
                    fraction = j / (float)slices;
                    // Longitude spans -π up to π - 2π/slices; no column repeats -π, because the
                    // index code wraps back to column 0.
                    longitude = 2 * FMath.PI * fraction - FMath.PI;
                    grid[i, j] = new Vector3(
                        xzRadius * FMath.Cos(latitude) * FMath.Cos(longitude),
                        yRadius * FMath.Sin(latitude),
                        xzRadius * FMath.Cos(latitude) * FMath.Sin(longitude));

                    // Maps longitude back to j/slices, e.g. j = 5 gives longitude 0 and v = 0.5.
                    v = ((longitude + FMath.PI) / 2) / FMath.PI;
                    texCoord[i, j] = new Vector2(v, texV);
                }
            }

            gridCapTop = new Vector3(0, yRadius, 0);
            gridCapBottom = new Vector3(0, -yRadius, 0);
            texCapTop = new Vector2(0.5f, 0.0f);
            texCapBottom = new Vector2(0.5f, 1.0f);
        }

        public void CreateVertexBuffer(Device device)
        {
            // Returns early while a live vertex buffer exists; the index buffer is not checked
            // separately.
            if (vertexBuffer != null)
                if (!vertexBuffer.Disposed)
                    return;

            // Created once and reused when the buffers are created again.
            if (vertexDeclaration == null)
            {
                vertexDeclaration = new VertexDeclaration(device, elements);
            }
            vertexBuffer =
                new VertexBuffer(vertexType, vertexCount, device, Usage.Dynamic | Usage.WriteOnly, vertexFormat, Pool.Default);
            CommonTasks.AddVB(vertexBuffer);


            // Indices are written as shorts, so vertex numbers must stay within 32767.
            indexBuffer = new IndexBuffer(typeof(short), indicesCount, device, Usage.None, Pool.Default);
            CommonTasks.AddIB(indexBuffer);

        }

        /// <summary>
        /// Both calls lock the index buffer and write the same index sequence from offset 0;
        /// FillCubeVertexBuffer also writes the positions. CreateVertexBuffer and CalcSphere must
        /// have run first.
        /// </summary>
        public void FillVertexBuffer()
        {
            FillIndexBuffer();
            FillCubeVertexBuffer();
        }
        /// <summary>
        /// Vertex 0 is the bottom pole, ring k occupies 1 + k*slices up to k*slices + slices, and
        /// the top pole comes last (71 with the defaults). Lock with size 0 locks the whole buffer.
        /// </summary>
        public void FillIndexBuffer()
        {
            int vert = 0;
            GraphicsStream gs = indexBuffer.Lock(0, 0, 0);
            // i holds the bottom pole index 0; vert now points at the first ring vertex.
            int i = vert++, beginOptimization, j;

            beginOptimization = vert;
            // Bottom fan of triangles (0, v, v+1); the last one closes back to the ring's first
            // vertex, e.g. (0, 10, 1).
            for (j = 0; j < slices; j++)	// bottom
            {
                gs.Write((short)i);
                gs.Write((short)vert);
                if (j + 1 < slices)
                    gs.Write((short)(vert + 1));
                else
                    gs.Write((short)beginOptimization);

                vert++;
            }

            // vert walks the new ring and vert - slices is the same column one ring lower; each
            // column yields two triangles covering the quad between them.
            for (int iStacks = 0; iStacks < stacks; iStacks++)
            {
                beginOptimization = vert;
                for (j = 0; j < slices; j++)
                {
                    if (j + 1 < slices)
                    {
                        gs.Write((short)(vert - slices));
                        gs.Write((short)(vert - slices + 1));
                        gs.Write((short)(vert));
                        gs.Write((short)(vert - slices + 1));
                        gs.Write((short)(vert));

                        gs.Write((short)(vert + 1));
                    }
                    else
                    {
                        // The last column wraps to column 0 of both rings: in the first stack,
                        // vert = 20 gives (10, 1, 20) and (1, 20, 11).
                        gs.Write((short)(vert - slices));
                        gs.Write((short)(beginOptimization - slices));
                        gs.Write((short)(vert));
                        gs.Write((short)(beginOptimization - slices));
                        gs.Write((short)(vert));
                        gs.Write((short)(beginOptimization));
                    }
                    vert++;
                }
            }
            ;	// oben

            // After the loops vert is 71, the top pole, and the post-increment brings it to 72,
            // equal to vertexCount.
            i = vert++;

            for (j = 0; j < slices; j++)
            {
                gs.Write((short)(i));
                // i - slices is column 0 of the last ring (61), so the top fan is (71, 61+j,
                // 62+j), closing with (71, 70, 61).
                gs.Write((short)(i - slices + j));
                if (j + 1 < slices)
                    gs.Write((short)(i - slices + j + 1));
                else
                    gs.Write((short)(i - slices));
            }

            indexBuffer.Unlock();

            if (vert != vertexCount)
                new Exception("vert should be equal to vertexCount!");
        }

        /// <summary>
        /// Walks the same order as FillIndexBuffer and stores each position as its index is
        /// reached, so vertex order matches the indices: bottom pole, grid rows 0 to stacks, top
        /// pole.
        /// </summary>
        public void FillCubeVertexBuffer()
        {
            int vert = 0;
            // Lock(0, 0) returns the whole buffer as a Position array, written until Unlock.
            UserVertexFormats.Position[] data = (UserVertexFormats.Position[])vertexBuffer.Lock(0, 0);
            GraphicsStream gs = indexBuffer.Lock(0, 0, 0);
            int i = vert, end, j;

            data[vert++].position = gridCapBottom;

            end = vert;
            for (j = 0; j < slices; j++)	// bottom
            {
                gs.Write((short)i);
                gs.Write((short)(vert));
                if (j + 1 < slices)
                    gs.Write((short)(vert + 1));
                else
                    gs.Write((short)end);

                data[vert++].position = grid[0, j];
            }

            for (int iStacks = 0; iStacks < stacks; iStacks++)
            {
                end = vert;
                for (j = 0; j < slices; j++)
                {
                    if (j + 1 < slices)
                    {
                        gs.Write((short)(vert - slices));
                        gs.Write((short)(vert - slices + 1));
                        gs.Write((short)(vert));
                        gs.Write((short)(vert - slices + 1));
                        gs.Write((short)(vert));
                        gs.Write((short)(vert + 1));
                    }
                    else
                    {
                        gs.Write((short)(vert - slices));
                        gs.Write((short)(end - slices));
                        gs.Write((short)(vert));
                        gs.Write((short)(end - slices));
                        gs.Write((short)(vert));
                        gs.Write((short)(end));
                    }
                    // Stores grid row iStacks + 1, since row 0 was stored with the bottom fan.
                    data[vert++].position = grid[iStacks + 1, j];
                }
            }
            ;	// oben

            // end now marks the top pole, placed right after the last ring.
            end = vert;
            data[vert++].position = gridCapTop;
            for (j = 0; j < slices; j++)
            {
                gs.Write((short)(end));
                gs.Write((short)(end - slices + j));
                if (j + 1 < slices)
                    gs.Write((short)(end - slices + j + 1));
                else
                    gs.Write((short)(end - slices));
            }

            vertexBuffer.Unlock();
            indexBuffer.Unlock();

            if (vert != vertexCount)
                new Exception("vert should be equal to vertexCount!");
        }

        /// <summary>
        /// Loads a cube map from executablePath/texturePath/fname; any exception only shows a
        /// message box and leaves cube unchanged.
        /// </summary>
        public void LoadTexture(Device device, string fname)
        {
            try
            {
                cube = TextureLoader.FromCubeFile(device,
                    GameSetup.executablePath + "/" + GameSetup.texturePath + "/" + fname);
            }
            catch (Exception)
            {
                MessageBox.Show("For a SkyBox: Could not load texture-image " +
                  "\"" + fname + "\"");
            }
        }

        public void CreateEffect(Device device)
        {
            // UpdateEffect and DrawSky use effect without a null check, so this must run before
            // them.
            effect = CommonTasks.CreateEffect(device, "skyboxtech.fx");
        }

        public static void CalcSkyArgs(float sunPitchAngle, out float saturatedArg, out float saturatedArg2, out Vector3 AFact)
        {
            float arg;

            // Converts radians to degrees and scales by 40° above the horizon or 20° below, capped
            // at 1: a pitch of 20° gives 0.5, -10° gives -0.5; there is no lower bound.
            if (sunPitchAngle > 0) arg = sunPitchAngle * 180 / FMath.PI / 40;
            else arg = sunPitchAngle * 180 / FMath.PI / 20;
            arg = Math.Min(1, arg);

            float arg2 = 1 - arg;

            // saturatedArg stays in [0,1]; saturatedArg2 is capped at 1 and cannot fall below 0
            // because arg is at most 1.
            saturatedArg = Math.Max(0, arg);
            saturatedArg2 = Math.Min(1, arg2);

            // For 20°: arg2 = 0.5 gives (0.8, 0.7, 0.65). For -10°: arg2 = 1.5 gives (1.4, 0.9,
            // 0.45), and the below-horizon term adds (-0.75, -0.65, -0.2) for (0.65, 0.25, 0.25).
            AFact = new Vector3(arg2 * 0.6f + 0.5f, arg2 * 0.2f + 0.6f, -arg2 * 0.2f + 0.75f);
            if (sunPitchAngle < 0) AFact += new Vector3(arg * 1.5f, arg * 1.3f, arg * 0.4f);
        }

        /// <summary>
        /// Performs the same steps as CalcSkyArgs, so it returns the same values for the same
        /// angle.
        /// </summary>
        public static void CalcSkyArgsForReflection(float sunPitchAngle, out float saturatedArg, out float saturatedArg2, out Vector3 AFact)
        {
            float arg;

            if (sunPitchAngle > 0) arg = sunPitchAngle * 180 / FMath.PI / 40;
            else arg = sunPitchAngle * 180 / FMath.PI / 20;
            arg = Math.Min(1, arg);

            float arg2 = 1 - arg;

            saturatedArg = Math.Max(0, arg);
            saturatedArg2 = Math.Min(1, arg2);

            AFact = new Vector3(arg2 * 0.6f + 0.5f, arg2 * 0.2f + 0.6f, -arg2 * 0.2f + 0.75f);
            if (sunPitchAngle < 0) AFact += new Vector3(arg * 1.5f, arg * 1.3f, arg * 0.4f);
        }

        public void UpdateEffect(Camera camera, LightProperties light, Counter counter)
        {
            // Y is dropped so the dome follows the camera horizontally at a fixed height, keeping
            // the camera on its vertical axis.
            Vector3 cameraPosition = new Vector3(camera.pos.X, 0.0f, camera.pos.Z);

            // Translation comes first, then viewProj, following Direct3D's row-vector matrix
            // order.
            effect.SetValue("WVP", Matrix.Translation(cameraPosition) * camera.viewProj);

            effect.SetValue("lightVec", FMath.Vector3To4Vec(light.sunVec));

            float skyArg1, skyArg2;
            Vector3 AFact = new Vector3();
            CalcSkyArgs(light.sunPitchAngle, out skyArg1, out skyArg2, out AFact);

            effect.SetValue("saturatedArg", skyArg1);
            effect.SetValue("saturatedArg2", skyArg2);
            effect.SetValue("AFact", FMath.Vector3To4Vec(AFact));
        }
        /// <summary>
        /// Needs the filled buffers and this frame's UpdateEffect values.
        /// </summary>
        public void DrawSky(Device device)
        {
            device.VertexDeclaration = vertexDeclaration;

            // Begin returns the pass count; each pass rebinds stream and indices and draws all
            // triangleCount triangles over vertices 0 to vertexCount - 1.
            int passes = effect.Begin(0);
            for (int i = 0; i < passes; i++)
            {
                effect.BeginPass(i);

                device.SetStreamSource(0, vertexBuffer, 0);
                device.Indices = indexBuffer;
                device.DrawIndexedPrimitives(PrimitiveType.TriangleList, 0, 0, vertexCount, 0, triangleCount);

                effect.EndPass();
            }
            effect.End();
        }

    }
}
