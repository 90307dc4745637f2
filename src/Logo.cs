/*
 * Builds a textured quad for a 2D overlay image whose position comes from offset and scale values
 * in the -1 to 1 range. It passes an identity matrix as WVP, so no camera transform is applied.
 * The constructor reads only the image size to get its aspect ratio. CreateLogo(Device) then
 * builds the corners, loads the texture, creates and fills the buffers, creates the effect and
 * sets its parameters, in that order.
 */
using System;
using System.Windows.Forms;
using Microsoft.DirectX;
using Microsoft.DirectX.Direct3D;

namespace RollinCoaster
{
    public class Logo : GenericSceneObject{


        /// <summary>
        /// scaleX and scaleY set the right and top edge coordinates before the offset is added;
        /// offsetX and offsetY shift the whole quad.
        /// </summary>
        float scaleX, scaleY, offsetX, offsetY, aspect;
        bool isUseXAsTrueScale;
        int height, width;
        Matrix viewProj;


        Vector3[] vertPos;
        Vector2[] vertTex;
        short[] indices; //the indices to the vertex buffer

        public bool isRelScreenCoords;


        
        public Logo(float offsetX, float offsetY, 
                    float scaleX, float scaleY, 
                    string textureFilename,
                    bool isRelScreenCoords){


            effectFilename = "logotech.fx";
            this.textureFilename = textureFilename;

            vertexType = typeof(UserVertexFormats.PTvertex);
            vertexFormat = UserVertexFormats.PTvertex.FVF;
            elements = UserVertexFormats.PTvertex.elements;

            vertexCount = 4;
            indicesCount = 6;
            triangleCount = 2;

            ImageInformation imageInfo = new ImageInformation();
            // Only the image header is read here, to get width and height. A failure shows a
            // message and leaves imageInfo at its default, with zero width and height.
            try{
                imageInfo =
                    TextureLoader.ImageInformationFromFile(GameSetup.executablePath + "/" + GameSetup.texturePath + "/" + textureFilename);
            }catch (Exception e){
                MessageBox.Show("Unable to load texture for logo-object:" + textureFilename + "\n" + e.Message);
            }

            height = imageInfo.Height;
            width = imageInfo.Width;
            // Example: a 256x128 image gives an aspect of 2, so a pixel-based scaleX of 0.3
            // becomes 0.6 below.
            aspect = width / (float)height;

            this.offsetX = offsetX;
            this.offsetY = offsetY;

            // With pixel-based scaling, X is multiplied by the image aspect so the logo keeps its
            // proportions when drawn at height scaleY.
            if (isRelScreenCoords)
                this.scaleX = scaleX;
            else
                this.scaleX = scaleX * aspect;

            this.scaleY = scaleY;


            // A plain white material; UpdateEffect sends the effect only WVP and the texture.
            material = new Material();
            
            ColorValue white = new ColorValue(1.0f, 1.0f, 1.0f, 1.0f);
            material.AmbientColor = white;
            material.DiffuseColor = white;
            material.SpecularColor = white;
            material.SpecularSharpness = 8.0f;

            viewProj = Matrix.Identity;

            isVisible = true;
            this.isRelScreenCoords = isRelScreenCoords;


        }//Logo(...)


        public void CreateLogo(){

            // The left and bottom edges sit at -1 plus the offset and the right and top edges at
            // the scale plus the offset, so the quad is scale+1 wide and high. Example: offsetX
            // 0.1 and scaleX -0.5 give X from -0.9 to -0.4.
            vertPos = new Vector3[4];
            vertPos[0] = new Vector3(-1.0f + offsetX, -1.0f + offsetY, 0.0f);
            vertPos[1] = new Vector3(-1.0f + offsetX, 1.0f * scaleY + offsetY, 0.0f);
            vertPos[2] = new Vector3(1.0f * scaleX + offsetX, 1.0f * scaleY + offsetY, 0.0f);
            vertPos[3] = new Vector3(1.0f * scaleX + offsetX, -1.0f + offsetY, 0.0f);


            // V runs from 1 at the bottom corners to 0 at the top ones, so the image's top row is
            // drawn at the top edge.
            vertTex = new Vector2[4];
            vertTex[0] = new Vector2(0.0f, 1.0f);
            vertTex[1] = new Vector2(0.0f, 0.0f);
            vertTex[2] = new Vector2(1.0f, 0.0f);
            vertTex[3] = new Vector2(1.0f, 1.0f);


            // The same two-triangle split along the 0-2 diagonal as the vertex order above.
            indices = new short[6];
            int index = 0;
            indices[index++] = 0;
            indices[index++] = 1;
            indices[index++] = 2;
            indices[index++] = 0;
            indices[index++] = 2;
            indices[index++] = 3;

        }//CreateLogo(...)


        public void CreateLogo(Device device){


            // Order matters: FillVertexBuffer needs vertPos and vertTex from CreateLogo() and the
            // buffers from CreateVertexBuffer, and UpdateEffect needs both the effect and the
            // loaded texture.
            CreateLogo();
            LoadTexture(device);
            CreateVertexBuffer(device);
            FillVertexBuffer();
            CreateEffect(device);
            isVisible = true;
            UpdateEffect();

        }//CreateLogo(Device device)



        /// <summary>
        /// Writes 4 position/texture vertices and 6 16-bit indices; both buffers must already
        /// exist.
        /// </summary>
        public void FillVertexBuffer(){

            UserVertexFormats.PTvertex[] vertexData =
                (UserVertexFormats.PTvertex[])vertexBuffer.Lock(0, 0);


            for (int n = 0; n < vertPos.Length; n++){
                vertexData[n].position = vertPos[n];
                vertexData[n].tex0 = vertTex[n];
            }

            vertexBuffer.Unlock();


            GraphicsStream gSI = indexBuffer.Lock(0, 0, LockFlags.None);

            for (int n = 0; n < indices.Length; n++){
                gSI.Write(indices[n]);
            }//for

            indexBuffer.Unlock();

        }//FillVertexBuffer()



        //as no real camera is available, we just set an identity
        //matrix for WVP
        public void UpdateEffect(){
            UpdateEffect(null, null, null);
        }//UpdateEffect()


        /// <summary>
        /// The camera, light and counter arguments are ignored, which is why the parameterless
        /// overload can pass null for all three.
        /// </summary>
        public override void UpdateEffect(Camera camera, LightProperties light, Counter counter){
            effect.SetValue("WVP", Matrix.Identity);
            effect.SetValue("tex0", texture);


        }//UpdateEffect(...)

     

        


    }//class Logo
}//namespace RollinCoaster
