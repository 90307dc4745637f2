/*
 * Loads a mesh from a text file of comma-separated arrays, turns it into Direct3D vertex and index
 * buffers with a model-space bounding box, and draws it through an effect file. LoadFromFile must
 * run first; it fills the raw arrays, the counts and material and texture slots sized from the
 * material ids. CreateVertexBuffer calls FormatData to build per-vertex vectors, copies them into
 * the buffers and grows AABB. LoadTextures fills the slots, CreateEffect loads the shader, and the
 * UpdateEffect and SetEffectParams methods set its parameters before DrawObject runs each pass.
 */
using System;
using System.Windows.Forms;
using Microsoft.DirectX.Direct3D;
using Microsoft.DirectX;
using System.IO;

namespace RollinCoaster
{
    public class GraphicsObject
    {
        /// <summary>
        /// Set once FormatData has built the vector arrays, so later calls skip the rebuild.
        /// </summary>
        private bool isFormatedData = false;

        public Material[] material; 
        public Texture[] texture; 
        public float[] coords;
        public float[] normals;
        public float[] texcoords;
        public int[] indices;
        public int[] materialIndices;
        
        public Vector3[] vPosition, vNormal;
        public Vector2[] vTex;
        public short[] vIndex;

        public VertexDeclaration vertexDecl;
        public VertexBuffer vertexBuffer;
        public IndexBuffer indexBuffer;

        public int vertexCount;
        public int triangleCount;
        public int indicesCount;

        public Effect effect;

        public AxisAlignedBoundingBox AABB;

        /// <summary>
        /// Reads comma-separated floats until a line starting with "};". The last field of each
        /// line, after the final comma, is dropped, so every value must be followed by a comma. The
        /// buffer starts at 10000 values and grows when full.
        /// </summary>
        public float[] readFloatArray(StreamReader sr, int numLinesToSkipFirst)
        {
            float[] arrayResult,floats;
            int k = 0;
            string line;
            char[] charsToTrim = { ',' };
            // A fixed "." separator makes float parsing independent of the machine's culture.
            System.Globalization.NumberFormatInfo setDecimalSeparator = new System.Globalization.NumberFormatInfo();
            setDecimalSeparator.NumberDecimalSeparator = ".";

            floats = new float[10000];

            for (int i = 0; i < numLinesToSkipFirst; i++)
                line = sr.ReadLine();
            k = 0;
            line = sr.ReadLine();
            // If the stream ends before a "};" line, ReadLine returns null and StartsWith throws.
            while (!line.StartsWith("};"))
            {
                string[] entries = line.Split(charsToTrim);
                for (int i = 0; i < entries.Length - 1; i++)
                {
                    string value = entries[i].Trim();
                    double val = Convert.ToDouble(value, setDecimalSeparator);
                    // The buffer doubles when full, e.g. from 10000 to 20000 values.
                    if (k == floats.Length) Array.Resize(ref floats, k * 2);
                    floats[k++] = (float)val;
                }
                line = sr.ReadLine();
            }
            // Copies into an array of exactly k values so Length gives the real count to callers.
            arrayResult = new float[k];
            for (int i = 0; i < k; i++)
            {
                arrayResult[i] = floats[i];
            }
            return arrayResult;
        }

        /// <summary>
        /// Same line format and growing buffer as readFloatArray. Unlike it, entries are not
        /// trimmed here, and parsing uses the current culture.
        /// </summary>
        public int[] readIntArray(StreamReader sr, int numLinesToSkipFirst)
        {
            int[] arrayResult, ints;
            int k = 0;
            string line;
            char[] charsToTrim = { ',' };

            ints = new int[10000];

            for (int i = 0; i < numLinesToSkipFirst; i++)
                line = sr.ReadLine();
            k = 0;
            line = sr.ReadLine();
            while (!line.StartsWith("};"))
            {
                string[] entries = line.Split(charsToTrim);
                for (int i = 0; i < entries.Length - 1; i++)
                {
                    if (k == ints.Length) Array.Resize(ref ints, k * 2);
                    ints[k++] = Convert.ToInt32(entries[i]);
                }
                line = sr.ReadLine();
            }
            arrayResult = new int[k];
            for (int i = 0; i < k; i++)
            {
                arrayResult[i] = ints[i];
            }
            return arrayResult;
        }

        public void LoadFromFile(string filename)
        {
            using (StreamReader sr = new StreamReader(filename))
            {
                // The file must hold its sections in this order: positions after 8 header lines,
                // then normals, texture coordinates, triangle indices and material ids, each after
                // 2 lines. Three floats make one vertex.
                coords = readFloatArray(sr, 8); vertexCount = coords.Length / 3;
                normals = readFloatArray(sr, 2);
                texcoords = readFloatArray(sr, 2);
                indices = readIntArray(sr, 2); 
                    indicesCount = indices.Length;
                    // Indices form a triangle list, three per triangle.
                    triangleCount = indicesCount / 3;
                materialIndices = readIntArray(sr, 2);
                // Tracks one more than the largest id seen. Example: ids 0, 2, 1 give 1, then 3,
                // and 1 leaves 3. Negative ids never raise it.
                int maxi = 0;
                for (int i = 0; i < materialIndices.Length; i++)
                {
                    if (materialIndices[i] >= maxi)
                    {
                        maxi = materialIndices[i] + 1;
                    }
                }
                // At least one material and texture slot is always allocated, even when the list
                // is empty. The largest id plus one becomes the slot count.
                if (maxi < 1) maxi = 1;
                material = new Material[maxi];
                texture = new Texture[maxi];
            }
        }

        public void CreateVertexBuffer(Device device, VertexDeclaration decl)
        {
            GraphicsStream gs;
            // A new box on each call keeps the bounds in step with the buffer being filled.
            AABB = new AxisAlignedBoundingBox();
            this.vertexDecl = decl; 
            this.vertexBuffer = new VertexBuffer(typeof(UserVertexFormats.PNTvertex), vertexCount, device, Usage.Dynamic | Usage.WriteOnly, UserVertexFormats.PNTvertex.FVF, Pool.Default);
                CommonTasks.AddVB(this.vertexBuffer);
            this.indexBuffer = new IndexBuffer(typeof(short), indicesCount, device, Usage.None, Pool.Default);
                CommonTasks.AddIB(this.indexBuffer);

            // The copy loops below read vPosition, vNormal, vTex and vIndex, so these must be
            // built first.
            FormatData();
            UserVertexFormats.PNTvertex[] vertices = (UserVertexFormats.PNTvertex[])this.vertexBuffer.Lock(0, LockFlags.None);
            for (int ii = 0; ii < vertexCount; ii++)
            {
                vertices[ii].position = vPosition[ii];
                vertices[ii].normal = vNormal[ii];
                vertices[ii].tex0 = vTex[ii];
                // Positions are untransformed, so AABB is in model space.
                AABB.CheckForMaxMin(vertices[ii].position);
            }
            this.vertexBuffer.Unlock();
            // Size 0 locks the whole index buffer; each vIndex entry is written as a 16-bit value
            // in order.
            gs = this.indexBuffer.Lock(0, 0, LockFlags.None);
            for (int ii = 0; ii < indicesCount; ii++)
            {
                gs.Write(vIndex[ii]);
            }
            this.indexBuffer.Unlock();
        }

        public void FormatData()
        {
            if (isFormatedData) return;

            // Arrays are only allocated when absent, then every slot is filled below.
            if (vPosition == null) vPosition = new Vector3[vertexCount];
            if (vNormal == null) vNormal = new Vector3[vertexCount];
            if (vTex == null) vTex = new Vector2[vertexCount];
            if (vIndex == null) vIndex = new short[indicesCount];

            // Normals share the position stride of 3 and texture coordinates use 2, so all three
            // arrays must cover vertexCount vertices. Example: vertex 2 reads coords[6..8] and
            // texcoords[4..5].
            for (int i = 0; i < vertexCount; i++)
            {
                vPosition[i] = new Vector3(coords[i * 3], coords[i * 3 + 1], coords[i * 3 + 2]);
                vNormal[i] = new Vector3(normals[i*3], normals[i*3+1], normals[i*3+2]);
                vTex[i] = new Vector2(texcoords[i*2], texcoords[i*2+1]);
            }

            for (int i = 0; i < indicesCount; i++)
            {
                // Index values above 32767 do not survive this cast to short unchanged.
                vIndex[i] = (short)indices[i];
            }

            isFormatedData = true;
        }

        public bool LoadTextures(Device device, string[] textureFilename)
        {
            // textureFilename needs at least one name per slot. The first missing texture returns
            // false and leaves earlier slots filled.
            for (int i = 0; i < texture.Length; i++)
            {
                Texture tex = CommonTasks.LoadTexture(device, textureFilename[i]);
                if (tex == null) return false;
                texture[i] = tex;
                material[i]=new Material();
                // White ambient and diffuse let the texture colour pass through unchanged; black
                // specular turns highlights off.
                material[i].AmbientColor = new ColorValue(1.0f, 1.0f, 1.0f);
                material[i].DiffuseColor = new ColorValue(1.0f, 1.0f, 1.0f);
                material[i].SpecularColor = new ColorValue(0.0f, 0.0f, 0.0f);
            }
            return true;
        }

        public void CreateEffect(Device device)
        {
            ShaderFlags shaderFlags = new ShaderFlags();
            string errors;
            effect = Effect.FromFile(device, GameSetup.executablePath + "/" + GameSetup.effectPath + "/treetech.fx", null, null, shaderFlags, null, out errors);
            // Compile errors are shown in a message box, but the method goes on to set the
            // technique.
            if (errors.Length > 0)
            {
                MessageBox.Show("Error when compiling .fx file:" + errors);
            }
            effect.Technique = "standardtech";
        }

        public void UpdateEffectMaterial()
        {
            // Only slot 0 reaches the shader, even when more materials were loaded.
            effect.SetValue("tex0", this.texture[0]);
            effect.SetValue("dMaterial", this.material[0].DiffuseColor);
            effect.SetValue("aMaterial", this.material[0].AmbientColor);
        }

        public void UpdateEffectCamera(Camera camera)
        {
            Vector4 cameraPos = new Vector4();
            cameraPos.X = camera.pos.X;
            cameraPos.Y = camera.pos.Y;
            cameraPos.Z = camera.pos.Z;
            // W = 1 marks the camera position as a point.
            cameraPos.W = 1;
            effect.SetValue("eyePos", cameraPos);
        }

        public void UpdateEffectPosition(Camera camera, Matrix world)
        {
            effect.SetValue("world", world);
            // The inverse transpose keeps normals perpendicular to surfaces when the world matrix
            // has non-uniform scale.
            Matrix worldInverseTranspose = Matrix.Invert(Matrix.TransposeMatrix(world));
            effect.SetValue("worldInverseTranspose", worldInverseTranspose);
            // World is applied before the camera's view-projection, following the row-vector
            // order.
            effect.SetValue("worldViewProj", world * camera.viewProj);
        }

        public void SetEffectParams(LightProperties light)
        {
            effect.SetValue("aLight", light.ambient);
            effect.SetValue("dLight", light.diffuse);

            // W = 0 makes this a direction, and Normalize gives it unit length for the lighting
            // math.
            Vector4 lightVec = new Vector4(light.lightVec.X, light.lightVec.Y, light.lightVec.Z, 0);
            lightVec.Normalize();
            effect.SetValue("lightVec", lightVec);
            effect.SetValue("fogColor", light.fogColor);
            effect.SetValue("fogStart", light.fogStart);
            effect.SetValue("fogRange", light.fogRange);
        }

        public void DrawObject(Device device)
        {
            int passes;
            device.VertexDeclaration = this.vertexDecl;
            passes = effect.Begin(0);
            for (int i=0 ; i < passes; i++)
            {
                effect.BeginPass(i);
                // Stream and indices are set again on every pass, so a pass cannot leave other
                // buffers bound for the draw.
                device.SetStreamSource(0, this.vertexBuffer, 0);
                device.Indices = this.indexBuffer;
                device.DrawIndexedPrimitives(PrimitiveType.TriangleList, 0, 0, this.vertexCount, 0, this.triangleCount);
                effect.EndPass();
            }
            effect.End();
        }

        public void DrawPrimitives(Device device)
        {
            // Binds nothing itself: the caller must already have set the declaration, stream,
            // indices and an active effect pass.
            device.DrawIndexedPrimitives(PrimitiveType.TriangleList, 0, 0, this.vertexCount, 0, this.triangleCount);
        }
    }
}
