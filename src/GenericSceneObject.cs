using System;
using Microsoft.DirectX;
using Microsoft.DirectX.Direct3D;

namespace RollinCoaster
{
    /// <summary>
    /// Base for drawable scene objects; the draw calls assume CreateVertexBuffer, a fill method and
    /// CreateEffect have already run, in that order.
    /// </summary>
    public class GenericSceneObject   // this kind of object can be dynamic (=no direct connection to world) or static (=linked with world)
    {
        public Microsoft.DirectX.Direct3D.Texture  texture = null;    // texture for the surface
        public bool isOnceUpdated = false;        // is Update() supposed to be used on this object only for the first frame? TRUE	
        public string textureFilename =null;
        public Microsoft.DirectX.Direct3D.Texture[]  textures;    // textures for the surface
        public string[] textureFilenames;
        public Microsoft.DirectX.Direct3D.CubeTexture  cubeTexture;    // texture for the surface
        public string cubeTextureFilename;
        public Microsoft.DirectX.Direct3D.Texture  normalMapTexture = null;    // texture for the surface
        public string normalMapFilename=null;
        public Microsoft.DirectX.Direct3D.Texture[] normalMapTextures;    // two textures for bump mapping specular cubemap reflection
        public string[] normalMapFilenames;    // file names for two textures for bump mapping specular cubemap reflection
        public Microsoft.DirectX.Direct3D.Effect effect = null;     // used for vertex and pixel shaders
        public string effectFilename;
        public Microsoft.DirectX.Direct3D.Material material;    
        public float graphicsNormalizationFactor;    // relative size of this mesh versus an ordinary mill - given for example by a human - object	

        public System.Type vertexType;
        public VertexFormats vertexFormat;
        // Normally it's better to create a vertex element-stream, which precisely specifies the vertex stream
        // But if you want to use standard vertextypes like PositionNormalTexturedVertex etc then you can
        // specify the fixed vertex format here and a vertex declaration will be created in CreateVertexBuffer()
        public VertexElement[] elements;    // Vertexstream format with custom vertexformat
        public VertexDeclaration vertexDeclaration = null;   //declarates vertex data-fields to the pipeline
        public VertexBuffer vertexBuffer = null;    // volatile vertex buffer used for storing vertex data
        public int vertexCount = 0;		// number of vertices in mesh
        public int triangleCount = 0;	// number of faces (triangles) in the mesh
        public IndexBuffer indexBuffer = null;
        public int indicesCount = 0;    //number of indices.
        public AxisAlignedBoundingBox AABB;    // the AABB used for visibility culling, is typically the same as AABBobjectSpace but translated to desired position
        public AxisAlignedBoundingBox AABBobjectSpace;   // The Object's AABB, given in objectspace 
        public bool isVisible = false;      // is model partially inside view frustum - is set in CheckVisibility()
        public bool isUseMini = false;    // if the mesh is too far away it will be replaced with a reduced polygon (miniature) amount - is set in CheckVisibility()
        public GraphicsDataHandler graphicsDataHandler = null;   // for storing/retrieving serialized graphics data like vertex-information etc
        public string graphicsDataFilename;
      
        public GenericSceneObject()
        { }

        /// <summary>
        /// Check if this mesh is visible on screen, i.e. within the camera's viewfrustum
        /// </summary>
        /// <param name="camera"></param>
        public virtual void CheckVisibility(Camera camera)
        {
            // isVisible gates DoDraw and DrawPrimitives, so an object is skipped until this has
            // been called at least once.
            isVisible = camera.isVisible(AABB);
            // Distance is measured to the AABB centre, not the nearest face, so a large object can
            // switch to its miniature while its near edge is still close.
            Vector3 v = camera.pos - AABB.centerPt;
            float distToCenter = v.Length();
            // Exactly useMiniDistance still counts as near; only a strictly greater distance
            // selects the miniature.
            if ( distToCenter > GameSetup.useMiniDistance)  isUseMini = true; 
            else isUseMini = false;
        }

        /// <summary>
        /// Buffers are unregistered from CommonTasks before disposal so its bookkeeping never holds
        /// a disposed buffer; the fields keep their disposed references, which CreateVertexBuffer
        /// treats as a signal to rebuild.
        /// </summary>
        public void DisposeVertexBuffer()
        {
            // release any volatile vertex buffers
            if (vertexBuffer != null)
                if (!vertexBuffer.Disposed)
                    {
                        CommonTasks.RemoveVB(vertexBuffer);
                        vertexBuffer.Dispose();
                    }
            if (indexBuffer != null)
                if (!indexBuffer.Disposed)
                {
                    CommonTasks.RemoveIB(indexBuffer);
                    indexBuffer.Dispose();
                 }
        }

        /// <summary>
        /// Only do this when device is valid
        /// Needed elements other than vertexBuffer: vertexType, vertexElements, vertexDeclaration, 
        /// vertexCount,
        /// </summary>
        /// <param name="device"></param>
        public void CreateVertexBuffer(Device device)
        {
            // Create a Vertex buffer
            if (vertexBuffer != null)
            {
                // A disposed buffer is replaced, which lets this method be called again after
                // Pool.Default resources are lost.
                if (!vertexBuffer.Disposed)
                    return;                     // don't do it again if it exists already!
                else vertexBuffer = null;       // set it to null so we can create a new one below
            }

            // The declaration is built only once from elements; if elements is null here the
            // constructor is reached with no element list.
            if (vertexDeclaration == null)
            {   // if we are not using a simple vertexformat then we create a Vertex stream-format instead
                // These elements are used to "fill" the vertexbuffer with custom types
                vertexDeclaration = new VertexDeclaration(device, elements);
            }

            // A failed allocation is only reported, so vertexBuffer can stay null and the index
            // buffer is still created below.
            try
            {
                // Dynamic and WriteOnly suit buffers that are locked and rewritten from the CPU;
                // Pool.Default memory must be released and recreated when the device is reset.
                vertexBuffer = new VertexBuffer(
                   vertexType, vertexCount, device,
                   Usage.Dynamic | Usage.WriteOnly, vertexFormat, Pool.Default);
                   CommonTasks.AddVB(vertexBuffer);       // register for bookkeeping
            }
            catch (Exception e)
            {
                System.Windows.Forms.MessageBox.Show("Unable to allocate vertex buffer. \n" +
                    "Exception: " + e.Message);
            }

            // Create Index Buffer
            indexBuffer = new IndexBuffer(typeof(short), indicesCount, device, Usage.None, Pool.Default); // Create Default Index buffer

            // The index buffer is registered unconditionally, even when it already existed, since
            // only the vertex buffer is checked for reuse above.
            CommonTasks.AddIB(indexBuffer);       // register for bookkeeping
        }

        /// <summary>
        /// Used by derived class(es) to load vertex-information etc., of this class which is used for fast loading and initialization
        /// </summary>
        public void LoadGraphicsData()
        {
            // Counts come from the file, so CreateVertexBuffer must run after this to size the
            // buffers correctly.
            graphicsDataHandler = new GraphicsDataHandler();
            graphicsDataHandler.LoadFromFile(GameSetup.executablePath + "/" + graphicsDataFilename);
            vertexCount = graphicsDataHandler.vertexCount;
            indicesCount = graphicsDataHandler.indicesCount;
            triangleCount = graphicsDataHandler.triangleCount;

            // calculate new AABB
            AABB = new AxisAlignedBoundingBox();
            // With a vertexCount of zero the box keeps whatever initial extents the
            // AxisAlignedBoundingBox constructor gives it.
            for (int i = 0; i < vertexCount; ++i)		//check for points outside existing box
            {
                AABB.CheckForMaxMin(graphicsDataHandler.vPosition[i]);
            }
            // store a copy of the original AABB (given in objectspace)
            AABBobjectSpace = new AxisAlignedBoundingBox(AABB.maxPt, AABB.minPt, AABB.centerPt);
        }
 
        /// <summary>
        /// The four arrays must be parallel; vertNorm and vertTex need at least vertPos.Length
        /// entries and indices must fit in indicesCount shorts.
        /// </summary>
        public void FillPNTVertexBufferFromArrays( Vector3[] vertPos,Vector3[] vertNorm, Vector2[] vertTex, short[] indices)
        {
           // Fill the vertexBuffer with vertexinformation
            //Lock the buffer (which will return our structs)
            UserVertexFormats.PNTvertex[] temp =
                (UserVertexFormats.PNTvertex[])vertexBuffer.Lock(0, LockFlags.None);

                // On a mismatch the buffer is unlocked again and neither buffer is filled.
                if (temp.Length != vertPos.Length)
                {
                    System.Windows.Forms.MessageBox.Show("Incorrect vertex count vs vertex buffer size!");
                    vertexBuffer.Unlock();
                }
                else
                {
                    for (int i = 0; i < vertPos.Length; i++)
                    {
                        temp[i].position = vertPos[i];
                        temp[i].normal = vertNorm[i];
                        temp[i].tex0 = vertTex[i];
                    }

                    //Unlock the vertex buffer
                    vertexBuffer.Unlock();

                    // Locking size 0 locks the whole index buffer; indices are written as 16-bit
                    // shorts to match the IndexBuffer created with typeof(short).
                    GraphicsStream stm = indexBuffer.Lock(0, 0, LockFlags.None);
                    for (int i = 0; i < indices.Length; i++)
                    {
                        stm.Write(indices[i]);
                    }
                    indexBuffer.Unlock();
                }
        }

        /// <summary>
        /// Requires LoadGraphicsData and CreateVertexBuffer to have run; vertexCount must not
        /// exceed the buffer size.
        /// </summary>
        public void FillPNTVertexBufferFromData()
        {
            // Only the vertex fill is guarded; an exception here skips Unlock, and the index fill
            // below still runs.
            try
            {
                    // Fill the vertexBuffer with vertexinformation
                    UserVertexFormats.PNTvertex[] temp =
                       (UserVertexFormats.PNTvertex[])vertexBuffer.Lock(0, LockFlags.None);
                    for (int i = 0; i < vertexCount; i++)
                    {
                        temp[i].position = graphicsDataHandler.vPosition[i];
                        temp[i].normal = graphicsDataHandler.vNormal[i];
                        temp[i].tex0 = graphicsDataHandler.vTex[i]; 
                    }
                    //Unlock the vertex buffer
                    vertexBuffer.Unlock();
            }
            catch (Exception exc)
            {
                 System.Windows.Forms.MessageBox.Show(exc.Message+"\n");

            }

            // Fill the indexbuffer with indexes
            GraphicsStream stm = indexBuffer.Lock(0, 0, LockFlags.None);
            // vIndex entries are written as they are stored; they must be 16-bit values for the
            // stream to match the short index buffer.
            for (int i = 0; i < indicesCount; i++)
            {
                stm.Write( graphicsDataHandler.vIndex[i]);
            }
            indexBuffer.Unlock();
        }

        public void SetTexture(Device device, System.Drawing.Bitmap bitmap)
        {
            // Pool.Managed textures survive a device reset, unlike the Pool.Default buffers.
            texture = Microsoft.DirectX.Direct3D.Texture.FromBitmap(device, bitmap, Usage.None, Pool.Managed);
            }


        public void LoadTexture(Device device)
        {
           LoadTexture( device, false);
        }

        /// <summary>
        /// isTemporaryTexture = loads texture without using texture-dictionary stuff
        /// </summary>
        public void LoadTexture(Device device, bool isTemporaryTexture)
        {
            // Failures are shown in a message box and the field keeps its previous value, so
            // loading continues with the next image.
            try
            {   if ((textureFilename != "") & (textureFilename != null))
                {
                    texture = CommonTasks.LoadTexture(device,textureFilename,isTemporaryTexture);
                }
            }
            catch (Exception)
            {
                System.Windows.Forms.MessageBox.Show("For a generic scene object: could not load texture-image \"" + textureFilename + "\"");
            }

            // if texture are several
            if (textureFilenames != null)
            {
                // textures must already be allocated with at least textureFilenames.Length slots;
                // this loop does not create the array.
                for (int i = 0; i < textureFilenames.Length; i++)
                {
                    try
                    {
                        textures[i] = CommonTasks.LoadTexture(device, textureFilenames[i], isTemporaryTexture);
                    }
                    catch (Exception exc)
                    {
                        System.Windows.Forms.MessageBox.Show(exc.Message+"\nFor a generic scene object: could not load texture-image \"" + textureFilenames[i]+"\"");
                    }
                }
            }

            // if separate normalMap-texture                
            try
            {   if ((normalMapFilename != "") & (normalMapFilename != null))
                {
                    normalMapTexture = CommonTasks.LoadTexture(device, normalMapFilename, isTemporaryTexture);
                }
            }
            catch (Exception)
            {
                System.Windows.Forms.MessageBox.Show("For a generic scene object: Could not load normalmap-image \"" + normalMapFilename + "\"");
            }


 			// Create cube texture
            try
            {   if ((cubeTextureFilename != "") & (cubeTextureFilename != null))
                {
                    // The cube map is loaded directly from the texture folder rather than through
                    // CommonTasks.LoadTexture, so isTemporaryTexture does not apply to it.
                    cubeTexture = TextureLoader.FromCubeFile(device, GameSetup.executablePath + "/" + GameSetup.texturePath + "/" + cubeTextureFilename);
                }
            }
            catch (Exception)
            {
                System.Windows.Forms.MessageBox.Show("For a generic scene object: Could not load cubetexture-image \"" + cubeTextureFilename + "\"");
            }
            
        }

        public void CreateEffect(Device device)
        {
            // The effect is also rebuilt after it has been disposed, for example when the device
            // was reset.
            if (effect == null)
            {
                effect = CommonTasks.CreateEffect(device,effectFilename);
            }
            else
                if (effect.Disposed )
                    effect = CommonTasks.CreateEffect(device, effectFilename); 
        }

        /// <summary>
        /// Is mainly used to calculate and set effect-variables; eg specular and diffuse lighting calculations     
        /// </summary>
        /// <param name="camera"></param>
        /// <param name="light"></param>
        /// <param name="counter"></param>
        public virtual void UpdateEffect(Camera camera, LightProperties light, Counter counter)
        {
             // The exception is created but not thrown, so calling this base version does nothing.
             new Exception("This function needs to be implemented by class!");
        }

        /// <summary>
        /// Does the setup for drawing; it "precalculates" stuff necessary for begin-end-pass-loop
        /// Always use this with the DoDraw() function for the mesh
        /// </summary>
        /// <param name="device"></param>
        /// <returns></returns>
        public int SetEffectForDraw(Device device)
        {
            // Declaration needs to be set every frame, since it's state-information
            device.VertexDeclaration = vertexDeclaration;

            // Always do this
            int numPasses = effect.Begin(FX.None);

            // This exception is not thrown either; a multi-pass effect still runs only pass 0.
            if (numPasses != 1)
                new Exception("Only valid for 1-pass effects!");

            // The pass stays open until EndDraw, so several objects sharing this effect can be
            // drawn in between with DoDraw.
            effect.BeginPass(0);
            return numPasses;
        }

        /// <summary>
        ///  See SetEffectForDraw()
        /// </summary>
        /// <param name="device"></param>
        /// <param name="counter"></param>
        public void DoDraw(Device device, Counter counter)
        {
            // Only draw if necessary
            if (isVisible)
            {
                // Stream and index state are set per object, because each object owns its own
                // buffers.
                device.SetStreamSource(0, vertexBuffer, 0);
                device.Indices = indexBuffer;
                // Draws triangleCount triangles from index 0 across vertices 0 to vertexCount - 1;
                // the counts must match the filled buffers.
                device.DrawIndexedPrimitives(PrimitiveType.TriangleList, 0, 0, vertexCount, 0, triangleCount);
                counter.AddTrianglesDrawn(triangleCount);
            }   
        }

        /// <summary>
        /// See SetEffectForDraw()
        /// </summary>
        public void EndDraw()
        {
            // Must pair with SetEffectForDraw: EndPass before End, or the effect state stays open.
            effect.EndPass();
            effect.End();
        }

        /// <summary>
        /// Straight drawing. But more time-consuming, so use the 
        /// SetEffectForDraw();  DoDraw();  EndDraw();    combo instead
        /// that lets you draw several objects between the SetEffectForDraw and EndDraw calls 
        /// </summary>
        /// <param name="device"></param>
        /// <param name="counter"></param>
        public void DrawPrimitives(Device device, Counter counter)
        {
            // Only draw if necessary
            if (isVisible)
            {
                // Declaration needs to be set every frame, since it's state-information
                device.VertexDeclaration = vertexDeclaration;

                // Begin returns the pass count, and each pass redraws the whole mesh.
                int numPasses = effect.Begin(FX.None);

                for (int pass = 0; pass < numPasses; pass++)
                {
                    effect.BeginPass(pass);

                    device.SetStreamSource(0, vertexBuffer, 0);
                    device.Indices = indexBuffer;
                    device.DrawIndexedPrimitives(PrimitiveType.TriangleList, 0, 0, vertexCount, 0, triangleCount);

                    effect.EndPass();
                }
                // Counted once per draw, not once per pass.
                counter.AddTrianglesDrawn(triangleCount);
                effect.End();
            }
        }

        /// <summary>
        /// Release resources
        /// </summary>
        public virtual void Dispose()
        {
            // Vertex and index buffers are not released here; DisposeVertexBuffer handles them.
            if (effect != null)
            {
                effect.Dispose();
            }
            if (normalMapTexture != null) normalMapTexture.Dispose();
            if (cubeTexture != null) cubeTexture.Dispose();
            if (texture != null)
            {
                texture.Dispose();
            }
            if (textures != null)
            {
                for (int i = 0; i < textures.Length; i++)
                {
                    if (textures[i] != null)
                    {
                        textures[i].Dispose();
                    }
                }
            }
        }
    }
}
