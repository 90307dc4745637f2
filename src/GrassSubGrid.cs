/*
 * Builds and draws grass for a ground SubGrid. For each ground tile it scatters upright textured
 * quads at seeded random spots, stands them on the GroundMap height, and stores them in this
 * grid's own per-tile fine buffers and boxes. The expected order is the constructor, then
 * GenerateGrass, CreateEffect and LoadTextures once. After that, each frame calls UpdateEffect,
 * CheckVisibility and the inherited DrawSubGrid. CheckVisibility narrows the ground rule by
 * horizontal distance to the camera, and UpdateEffect hands the shader the camera, time, fog and
 * grass settings.
 */
using System;
using Microsoft.DirectX;
using Microsoft.DirectX.Direct3D;

namespace RollinCoaster
{
    /// <summary>
    /// Grass fins on the tiles of a ground SubGrid: each tile holds upright textured quads placed at
    /// random on the ground, GameSetup.numberOfGrassFinsPerM2 of them per square unit, drawn only
    /// within GameSetup.grassLimit of the camera. Only used when GameSetup.isDrawGrass is set.
    /// </summary>
    public class GrassSubGrid : SubGrid
    {
        /// <summary>
        /// Each fin is a quad finWidth across, centred on its foot, and finHeight tall.
        /// </summary>
        const float finHeight = 1.0f;
        const float finWidth = 1.0f;

        /// <summary>
        /// The ground tiles whose boxes set where grass grows; this grid copies their column and
        /// row counts.
        /// </summary>
        SubGrid groundSubGrid;
        Texture[] textures;

        public GrassSubGrid(SubGrid subGrid) : base(subGrid.subGridCols, subGrid.subGridRows)
        {
            groundSubGrid = subGrid;
            // Grass has only the fine level and is always drawn indexed; with isUseMini off no
            // coarse buffers are made and no tile is switched to coarse.
            isIndexBuffered = true;
            isUseMini = false;
        }

        public void GenerateGrass(Device device, VertexDeclaration decl, GroundMap groundMap)
        {
            // A fixed seed gives the same placement on every run and every regeneration.
            Random rand = new Random(0);
            for (int ix = 0; ix < subGridCols; ix++)
            {
                for (int iz = 0; iz < subGridRows; iz++)
                {
                    AxisAlignedBoundingBox ground = groundSubGrid.AABB[ix, iz];
                    // A tile without a ground box keeps zero counts, gets no buffers and keeps a
                    // null box here, so it is never visible.
                    if (ground == null) continue;
                    // Fins scale with the tile's XZ area; e.g. a 10 x 10 tile at 2 fins per square
                    // unit gets 200 fins, so 800 vertices, 1200 indices and 400 triangles.
                    float area = (ground.maxPt.X - ground.minPt.X) * (ground.maxPt.Z - ground.minPt.Z);
                    // 16-bit indices: at most 16383 fins of 4 vertices in a tile
                    int fins = Math.Min((int)(area * GameSetup.numberOfGrassFinsPerM2), 16383);
                    fineVertexCount[ix, iz] = fins * 4;
                    fineIndicesCount[ix, iz] = fins * 6;
                    fineTriangleCount[ix, iz] = fins * 2;
                }
            }

            // The buffers must exist before the fill loop below; with no declaration passed in,
            // one is built from the PNTvertex elements.
            CreateVertexBuffer(device, typeof(UserVertexFormats.PNTvertex), UserVertexFormats.PNTvertex.FVF,
                               decl ?? new VertexDeclaration(device, UserVertexFormats.PNTvertex.elements));
            CreateIndexBuffer(device);

            for (int ix = 0; ix < subGridCols; ix++)
            {
                for (int iz = 0; iz < subGridRows; iz++)
                {
                    // The fin count is recovered from the vertex count set in the first loop, and
                    // tiles are visited in the same order, so the random sequence is consumed
                    // consistently.
                    int fins = fineVertexCount[ix, iz] / 4;
                    if (fins == 0) continue;
                    AxisAlignedBoundingBox ground = groundSubGrid.AABB[ix, iz];
                    AxisAlignedBoundingBox box = new AxisAlignedBoundingBox();
                    Vector3[] positions = new Vector3[fins * 4];
                    Vector3[] normals = new Vector3[fins * 4];
                    Vector2[] texCoords = new Vector2[fins * 4];
                    short[] indices = new short[fins * 6];
                    for (int f = 0; f < fins; f++)
                    {
                        float x = ground.minPt.X + (float)rand.NextDouble() * (ground.maxPt.X - ground.minPt.X);
                        float z = ground.minPt.Z + (float)rand.NextDouble() * (ground.maxPt.Z - ground.minPt.Z);
                        float y = groundMap.Height(x, z);
                        // A random heading in 0..pi covers every direction a fin can face, since a
                        // quad turned half a circle lies on the same line.
                        float angle = (float)(rand.NextDouble() * Math.PI);
                        Vector3 side = new Vector3((float)Math.Cos(angle), 0, (float)Math.Sin(angle)) * (finWidth / 2);
                        Vector3 foot = new Vector3(x, y, z);
                        Vector3 up = new Vector3(0, finHeight, 0);
                        // side × up is horizontal and at right angles to the fin, so all four
                        // vertices share one flat normal.
                        Vector3 normal = Vector3.Cross(side, up);
                        normal.Normalize();
                        int v = f * 4;
                        positions[v] = foot - side;
                        positions[v + 1] = foot - side + up;
                        positions[v + 2] = foot + side + up;
                        positions[v + 3] = foot + side;
                        // v runs from 1 at the foot to 0 at the top, u from 0 to 1 across the fin.
                        texCoords[v] = new Vector2(0, 1);
                        texCoords[v + 1] = new Vector2(0, 0);
                        texCoords[v + 2] = new Vector2(1, 0);
                        texCoords[v + 3] = new Vector2(1, 1);
                        for (int k = 0; k < 4; k++)
                        {
                            normals[v + k] = normal;
                            box.CheckForMaxMin(positions[v + k]);
                        }
                        // Two triangles per fin, 0-1-2 and 0-2-3, offset by the fin's first
                        // vertex.
                        int[] quad = { 0, 1, 2, 0, 2, 3 };
                        for (int k = 0; k < 6; k++) indices[f * 6 + k] = (short)(v + quad[k]);
                    }
                    FillFineVertexBuffer(ix, iz, positions, normals, texCoords);
                    FillFineIndexBuffer(ix, iz, indices);
                    // The box grown over every fin vertex replaces the tile's box, so culling uses
                    // the grass extent, fin height included.
                    AABB[ix, iz] = box;
                }
            }
        }

        public void CreateEffect(Device device, string effectFilename)
        {
            effect = CommonTasks.CreateEffect(device, effectFilename);
        }

        public void LoadTextures(Device device, string[] textureFilenames)
        {
            textures = new Texture[textureFilenames.Length];
            for (int i = 0; i < textureFilenames.Length; i++)
                textures[i] = CommonTasks.LoadTexture(device, textureFilenames[i]);
        }

        public void UpdateEffect(Camera camera, LightProperties light, Counter counter)
        {
            effect.SetValue("viewProj", camera.viewProj);
            effect.SetValue("eyePos", FMath.Vector3To4Pos(camera.pos));
            // Only the first loaded texture reaches the shader.
            if (textures != null && textures.Length > 0) effect.SetValue("tex0", textures[0]);
            effect.SetValue("timeSecs", counter.timeSecs);
            effect.SetValue("grassLimit", GameSetup.grassLimit);
            effect.SetValue("scalingFactor", GameSetup.grassScalingFactor);
            effect.SetValue("fogColor", light.fogColor);
            effect.SetValue("colorMod", light.diffuse);
        }

        /// <summary>
        /// As for the ground, and only the tiles within GameSetup.grassLimit of the camera.
        /// </summary>
        public override void CheckVisibility(Camera camera)
        {
            // The base pass sets isVisible from the frustum and leaves null boxes invisible, so
            // the loop below only reads boxes that exist.
            base.CheckVisibility(camera);
            for (int ix = 0; ix < subGridCols; ix++)
                for (int iz = 0; iz < subGridRows; iz++)
                    if (isVisible[ix, iz])
                    {
                        // Nearest point of the tile box in X and Z, taken at the camera's own
                        // height, so the test is horizontal distance; e.g. a camera at (0, 5, 0)
                        // and a box spanning X 10..20, Z -5..5 gives (10, 5, 0), 10 units away.
                        Vector3 nearest = new Vector3(
                            Math.Max(AABB[ix, iz].minPt.X, Math.Min(camera.pos.X, AABB[ix, iz].maxPt.X)), camera.pos.Y,
                            Math.Max(AABB[ix, iz].minPt.Z, Math.Min(camera.pos.Z, AABB[ix, iz].maxPt.Z)));
                        isVisible[ix, iz] = (camera.pos - nearest).Length() <= GameSetup.grassLimit;
                    }
        }
    }
}
