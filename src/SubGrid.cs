/*
 * Holds a mesh cut into a grid of tiles, each with its own fine and optional coarse vertex and
 * index buffers, counts and bounding box. The owner first fills the count arrays and sets
 * isUseMini. It then calls CreateVertexBuffer and CreateIndexBuffer, which size one buffer per
 * tile and register it with CommonTasks, and after that the Fill methods and the AABB of each
 * tile. Each frame CheckVisibility marks tiles as visible or coarse, and DrawSubGrid draws them
 * through effect. DisposeVertexIndexBuffers unregisters, disposes and nulls every buffer.
 */
using System;
using Microsoft.DirectX;
using Microsoft.DirectX.Direct3D;

namespace RollinCoaster
{
    /// <summary>
    /// A terrain split into subGridCols x subGridRows tiles, each with its own vertex and index buffer
    /// at a fine level and, when isUseMini, a coarse level used far from the camera. The owner fills
    /// the counts, then creates and fills the buffers tile by tile and sets each tile's AABB.
    /// </summary>
    public class SubGrid
    {
        public int subGridCols;
        public int subGridRows;
        /// <summary>
        /// Read when buffers are created and each frame in CheckVisibility; set it before
        /// CreateVertexBuffer and CreateIndexBuffer, or no coarse buffers are made.
        /// </summary>
        public bool isUseMini;
        /// <summary>
        /// Chooses DrawIndexedPrimitives with the tile's index buffer over DrawPrimitives on the
        /// vertex buffer alone.
        /// </summary>
        public bool isIndexBuffered;
        public string usageName;
        /// <summary>
        /// Must be set, with its parameters, before DrawSubGrid, which runs every pass it reports.
        /// </summary>
        public Effect effect;

        /// <summary>
        /// Per-tile counts filled by the owner; a count of zero or less leaves that tile's buffer
        /// null.
        /// </summary>
        public int[,] fineIndicesCount, fineVertexCount, fineTriangleCount;
        public int[,] coarseIndicesCount, coarseVertexCount, coarseTriangleCount;
        /// <summary>
        /// A null box marks a tile with nothing to draw; CheckVisibility never makes it visible.
        /// </summary>
        public AxisAlignedBoundingBox[,] AABB;

        /// <summary>
        /// Set by CreateVertexBuffer and applied at the start of each DrawSubGrid.
        /// </summary>
        protected VertexDeclaration vertexDeclaration;
        protected VertexBuffer[,] fineVertexBuffers, coarseVertexBuffers;
        protected IndexBuffer[,] fineIndexBuffers, coarseIndexBuffers;
        // set per tile by CheckVisibility
        protected bool[,] isVisible, isTileMini;

        /// <summary>
        /// All per-tile arrays are sized once here; counts start at zero, and boxes and buffers
        /// start at null.
        /// </summary>
        public SubGrid(int subGridCols, int subGridRows)
        {
            this.subGridCols = subGridCols;
            this.subGridRows = subGridRows;

            fineIndicesCount = new int[subGridCols, subGridRows];
            fineVertexCount = new int[subGridCols, subGridRows];
            fineTriangleCount = new int[subGridCols, subGridRows];
            coarseIndicesCount = new int[subGridCols, subGridRows];
            coarseVertexCount = new int[subGridCols, subGridRows];
            coarseTriangleCount = new int[subGridCols, subGridRows];
            AABB = new AxisAlignedBoundingBox[subGridCols, subGridRows];

            fineVertexBuffers = new VertexBuffer[subGridCols, subGridRows];
            coarseVertexBuffers = new VertexBuffer[subGridCols, subGridRows];
            fineIndexBuffers = new IndexBuffer[subGridCols, subGridRows];
            coarseIndexBuffers = new IndexBuffer[subGridCols, subGridRows];
            isVisible = new bool[subGridCols, subGridRows];
            isTileMini = new bool[subGridCols, subGridRows];
        }

        /// <summary>
        /// One vertex buffer per tile with vertices, sized by the vertex counts, and one per coarse
        /// tile when isUseMini.
        /// </summary>
        public void CreateVertexBuffer(Device device, Type vertexType, VertexFormats fvf, VertexDeclaration decl)
        {
            // Only the declaration is kept for drawing; vertexType and fvf are used just to create
            // the buffers.
            vertexDeclaration = decl;
            for (int ix = 0; ix < subGridCols; ix++)
            {
                for (int iz = 0; iz < subGridRows; iz++)
                {
                    fineVertexBuffers[ix, iz] = NewVertexBuffer(device, vertexType, fvf, fineVertexCount[ix, iz]);
                    if (isUseMini)
                        coarseVertexBuffers[ix, iz] = NewVertexBuffer(device, vertexType, fvf, coarseVertexCount[ix, iz]);
                }
            }
        }

        static VertexBuffer NewVertexBuffer(Device device, Type vertexType, VertexFormats fvf, int vertexCount)
        {
            if (vertexCount <= 0) return null;
            // Dynamic write-only buffers in the default pool; registering with CommonTasks lets
            // DisposeBuffers release any still alive when the device is destroyed.
            VertexBuffer vb = new VertexBuffer(vertexType, vertexCount, device, Usage.Dynamic | Usage.WriteOnly, fvf, Pool.Default);
            CommonTasks.AddVB(vb);
            return vb;
        }

        /// <summary>
        /// One 16-bit index buffer per tile with indices, sized by the index counts.
        /// </summary>
        public void CreateIndexBuffer(Device device)
        {
            for (int ix = 0; ix < subGridCols; ix++)
            {
                for (int iz = 0; iz < subGridRows; iz++)
                {
                    fineIndexBuffers[ix, iz] = NewIndexBuffer(device, fineIndicesCount[ix, iz]);
                    if (isUseMini)
                        coarseIndexBuffers[ix, iz] = NewIndexBuffer(device, coarseIndicesCount[ix, iz]);
                }
            }
        }

        static IndexBuffer NewIndexBuffer(Device device, int indicesCount)
        {
            if (indicesCount <= 0) return null;
            // typeof(short) gives a 16-bit index buffer, matching the short arrays written by
            // FillIndexBuffer.
            IndexBuffer ib = new IndexBuffer(typeof(short), indicesCount, device, Usage.None, Pool.Default);
            CommonTasks.AddIB(ib);
            return ib;
        }

        public void FillFineVertexBuffer(int ix, int iz, Vector3[] positions, Vector3[] normals, Vector2[] texCoords)
        {
            FillVertexBuffer(fineVertexBuffers[ix, iz], fineVertexCount[ix, iz], positions, normals, texCoords);
        }

        public void FillCoarseVertexBuffer(int ix, int iz, Vector3[] positions, Vector3[] normals, Vector2[] texCoords)
        {
            FillVertexBuffer(coarseVertexBuffers[ix, iz], coarseVertexCount[ix, iz], positions, normals, texCoords);
        }

        // The buffer holds vertexCount vertices; the positions array may be longer.
        static void FillVertexBuffer(VertexBuffer vb, int vertexCount, Vector3[] positions, Vector3[] normals, Vector2[] texCoords)
        {
            if (vb == null) return;
            // Locking the whole buffer returns it as a PNTvertex array, so the buffer must have
            // been created with that vertex type; positions, normals and texCoords each need at
            // least vertexCount items.
            UserVertexFormats.PNTvertex[] verts = (UserVertexFormats.PNTvertex[])vb.Lock(0, LockFlags.None);
            for (int i = 0; i < vertexCount; i++)
            {
                verts[i].position = positions[i];
                verts[i].normal = normals[i];
                verts[i].tex0 = texCoords[i];
            }
            vb.Unlock();
        }

        public void FillFineIndexBuffer(int ix, int iz, short[] indices)
        {
            FillIndexBuffer(fineIndexBuffers[ix, iz], indices);
        }

        public void FillCoarseIndexBuffer(int ix, int iz, short[] indices)
        {
            FillIndexBuffer(coarseIndexBuffers[ix, iz], indices);
        }

        static void FillIndexBuffer(IndexBuffer ib, short[] indices)
        {
            if (ib == null) return;
            // A size of zero locks the whole buffer; the indices are written in order from its
            // start, so they must not outnumber the buffer's index count.
            GraphicsStream stream = ib.Lock(0, 0, LockFlags.None);
            foreach (short index in indices) stream.Write(index);
            ib.Unlock();
        }

        public void DisposeVertexIndexBuffers()
        {
            for (int ix = 0; ix < subGridCols; ix++)
            {
                for (int iz = 0; iz < subGridRows; iz++)
                {
                    // Fine and coarse buffers of every tile are released, whichever of them exist.
                    DisposeBuffers(ref fineVertexBuffers[ix, iz], ref fineIndexBuffers[ix, iz]);
                    DisposeBuffers(ref coarseVertexBuffers[ix, iz], ref coarseIndexBuffers[ix, iz]);
                }
            }
        }

        /// <summary>
        /// Through ref the grid's own slot is set to null, so a second call skips it and DrawTile
        /// skips the tile.
        /// </summary>
        static void DisposeBuffers(ref VertexBuffer vb, ref IndexBuffer ib)
        {
            if (vb != null)
            {
                CommonTasks.RemoveVB(vb);
                vb.Dispose();
                vb = null;
            }
            if (ib != null)
            {
                CommonTasks.RemoveIB(ib);
                ib.Dispose();
                ib = null;
            }
        }

        /// <summary>
        /// A tile is drawn when its AABB is in view; beyond GameSetup.useMiniDistance from the
        /// camera it is drawn at the coarse level, when there is one.
        /// </summary>
        public virtual void CheckVisibility(Camera camera)
        {
            for (int ix = 0; ix < subGridCols; ix++)
            {
                for (int iz = 0; iz < subGridRows; iz++)
                {
                    // A tile is visible only when it has a box and the camera reports that box in
                    // view.
                    isVisible[ix, iz] = AABB[ix, iz] != null && camera.isVisible(AABB[ix, iz]);
                    // Coarse when the box centre is farther than GameSetup.useMiniDistance; e.g. a
                    // centre 150 units away with a limit of 100 picks the coarse buffers. A coarse
                    // tile whose coarse buffer is null draws nothing.
                    isTileMini[ix, iz] = isUseMini && AABB[ix, iz] != null &&
                        (camera.pos - AABB[ix, iz].centerPt).Length() > GameSetup.useMiniDistance;
                }
            }
        }

        /// <summary>
        /// Draws the visible tiles through the effect, whose parameters the owner has set.
        /// </summary>
        public void DrawSubGrid(Device device, Counter counter)
        {
            // The declaration has to be on the device before any draw call below.
            device.VertexDeclaration = vertexDeclaration;
            // Passes are the outer loop, so every visible tile is drawn once per pass with that
            // pass's state.
            int numPasses = effect.Begin(FX.None);
            for (int pass = 0; pass < numPasses; pass++)
            {
                effect.BeginPass(pass);
                for (int ix = 0; ix < subGridCols; ix++)
                {
                    for (int iz = 0; iz < subGridRows; iz++)
                    {
                        if (!isVisible[ix, iz]) continue;
                        if (isTileMini[ix, iz])
                            DrawTile(device, counter, coarseVertexBuffers[ix, iz], coarseIndexBuffers[ix, iz], coarseVertexCount[ix, iz], coarseTriangleCount[ix, iz]);
                        else
                            DrawTile(device, counter, fineVertexBuffers[ix, iz], fineIndexBuffers[ix, iz], fineVertexCount[ix, iz], fineTriangleCount[ix, iz]);
                    }
                }
                effect.EndPass();
            }
            effect.End();
        }

        void DrawTile(Device device, Counter counter, VertexBuffer vb, IndexBuffer ib, int vertexCount, int triangleCount)
        {
            // Tiles without a vertex buffer or without triangles are skipped.
            if (vb == null || triangleCount <= 0) return;
            device.SetStreamSource(0, vb, 0);
            if (isIndexBuffered)
            {
                device.Indices = ib;
                // Indexed drawing covers vertexCount vertices from the start of the stream and
                // triangleCount triangles from the start of the index buffer.
                device.DrawIndexedPrimitives(PrimitiveType.TriangleList, 0, 0, vertexCount, 0, triangleCount);
            }
            else
                device.DrawPrimitives(PrimitiveType.TriangleList, 0, triangleCount);
            // Counted per tile and per pass, so an effect with two passes counts each tile twice.
            counter.AddTrianglesDrawn(triangleCount);
        }
    }
}
