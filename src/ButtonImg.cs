/*
 * Draws a textured screen-space button quad with an optional text label on top, using the
 * buttontech.fx effect. Each constructed button is appended to the static allButtons array and
 * reads its texture's pixel size to get an aspect ratio. CreateButton must run before any
 * SetOffset or render call: it builds the unit-square geometry, GPU buffers and effect, then
 * creates textObject. Each frame RenderButton stores offset and colour, UpdateEffect animates a
 * hover scale kept per slot in the shared sizeAdjust array, and the quad and then its centred
 * label are drawn. ResetDeviceScript refills the buffers of every registered button.
 */
using System;
using Microsoft.DirectX.Direct3D;
using Microsoft.Win32.SafeHandles;
using Microsoft.DirectX;
using System.Windows.Forms;

namespace RollinCoaster
{
    public class ButtonImg : GenericSceneObject
    {
        // Static
        public static ButtonImg[] allButtons = null;

        public static float smallSize = 0.04f;
        public static float largeSize = 0.07f;

        /// <summary>
        /// These copies are taken at type initialization, so they keep the unscaled 0.07 and 0.04
        /// even after AdjustNormalSizes scales largeSize and smallSize.
        /// </summary>
        public static float fixedSizeLarge = largeSize;
        public static float fixedSizeSmall = smallSize;

        public static float setupBoxSize = 0.037f;

        public static float miniSize = 0.09f;

        /// <summary>
        /// Hover scale factor per slot, indexed by the indexNum passed to RenderButton and
        /// UpdateEffect; UpdateEffect moves each entry between 1.0 and 1.1.
        /// </summary>
        public static float[] sizeAdjust;

        public int stringLength;


        public TextObject textObject;

        // Local
        public float offsetX;
        public float offsetY;

        /// <summary>
        /// Texture width divided by height in pixels; size is the button height in screen units,
        /// and sizeX derives the width from both.
        /// </summary>
        public float aspect;
        public float size;
        public int height;
        public int width;

        public ColorValue color;

        public Vector3[] vertPos;
        public Vector2[] vertTex;
        public short[] indices;

        public Texture texAdd;
        public Texture texAddNM;

        public ButtonImg(float sizeY, string textureFilename, string normalmapFilename, int stringLength)
        {
            // Add to static list of ButtonImg's
            if (allButtons == null) allButtons = new ButtonImg[0];
            // The array grows by copying into a new array one element longer, so each construction
            // costs time proportional to the number of existing buttons.
            ButtonImg[] a = new ButtonImg[allButtons.Length + 1];
            for (int i = 0; i < allButtons.Length; i++) a[i] = allButtons[i];
            a[allButtons.Length] = this;
            allButtons = a;

            effectFilename = "buttontech.fx";
            this.textureFilename = textureFilename;
            this.normalMapFilename = normalmapFilename;

            vertexType = typeof(UserVertexFormats.PTvertex);
            vertexFormat = UserVertexFormats.PTvertex.FVF;
            elements = UserVertexFormats.PTvertex.elements;
            vertexCount = 4;
            indicesCount = 6;
            triangleCount = 2;

            ImageInformation imageInfo = new ImageInformation();
            try
            {
                // The image is read only for its dimensions; if reading fails, a message box is
                // shown and the default-constructed dimensions are used below.
                imageInfo = TextureLoader.ImageInformationFromFile(GameSetup.executablePath + "/" + GameSetup.texturePath + "/" + textureFilename);
            }
            catch (Exception e)
            {
                MessageBox.Show("Unable to open texture for button-object:" + textureFilename + "\n" + e.Message);
            }

            height = imageInfo.Height;
            width = imageInfo.Width;
            aspect = width / (float)height;
            size = sizeY;

            isVisible = true;

            this.stringLength = stringLength;
        }

        public float sizeX
        {
            // Width follows from height, image aspect and screen aspect: size 0.07, a 256x64
            // texture (aspect 4) and a screen aspect of 1.6 give 0.07*4/1.6 = 0.175.
            get { return size * aspect / GameSetup.aspect; }
            set
            {
                // Inverse of the getter, so setting sizeX changes the height and keeps the image's
                // proportions.
                size = value / aspect * GameSetup.aspect;
                if (textObject != null) textObject.SetSize(size);
            }
        }

        public float sizeY
        {
            get { return size; }
            set
            {
                size = value;
                if (textObject != null) textObject.SetSize(size);
            }   
        }

        public float posXCenter
        {
            // Left offset that centres the button in the 0..1 range; with sizeX 0.175 it is
            // 0.4125.
            get { return (1 - sizeX) / 2; }
        }

        public float posYCenter
        {
            get { return (1 - sizeY) / 2; }
        }

        public static void AdjustNormalSizes()
        {
            float A = -0.00071f;
            float B = 1.343f;

            // Scale shrinks linearly with window height and is clamped to 0.6..1.0: 768 px gives
            // 768*-0.00071+1.343 ≈ 0.798; heights up to about 483 px give 1.0 and heights from
            // about 1047 px give 0.6. Each call multiplies the sizes again, so repeated calls
            // compound.
            float adjust = GameSetup.windowSizeY * A + B;

            if (adjust > 1.0f) adjust = 1.0f;
            if (adjust < 0.6f) adjust = 0.6f;

            largeSize *= adjust;
            smallSize *= adjust;
        }
        
        public void SetOffset(float x, float y, System.Drawing.Color col)
        {
            offsetX = x;
            offsetY = y;

            color = ColorValue.FromColor(col);

            // Needs textObject, which exists only after CreateButton.
            textObject.SetAll(x, y, col, size);
        }

        public void SetOffset(float x, float y)
        {
            offsetX = x;
            offsetY = y;

            textObject.offsetX = x;
            textObject.offsetY = y;
        }

        public void CalculateVB()
        {
                        // A unit square whose texture coordinates match its positions; placement
                        // and scale come from the size, offset and aspect effect parameters set in
                        // UpdateEffect.
                        vertPos = new Vector3[4];
                        vertPos[0] = new Vector3(0, 0, 0);
                        vertPos[1] = new Vector3(1, 0, 0);
                        vertPos[2] = new Vector3(0, 1, 0);
                        vertPos[3] = new Vector3(1, 1, 0);

                        vertTex = new Vector2[4];
                        vertTex[0] = new Vector2(0, 0);
                        vertTex[1] = new Vector2(1, 0);
                        vertTex[2] = new Vector2(0, 1);
                        vertTex[3] = new Vector2(1, 1);

                        indices = new short[6];
                        int count = 0;
                        // Two triangles, (0,3,2) and (0,1,3), share the diagonal from vertex 0 to
                        // vertex 3 and cover the square.
                        indices[count++] = 0;
                        indices[count++] = 3;
                        indices[count++] = 2;
                        indices[count++] = 0;
                        indices[count++] = 1;
                        indices[count++] = 3;
        }

        public void CreateButton(Device device)
        {
            CreateButton(device, "");
        }

        public void CreateButton(Device device, string textString)
        {
            // CalculateVB must come first, because FillVertexBuffer reads vertPos, vertTex and
            // indices, and the buffers must exist before they are filled.
            CalculateVB();
            LoadTexture(device);         
            CreateVertexBuffer(device);
            FillVertexBuffer();

            CreateEffect(device);

            isVisible = true;

            // The label takes whatever offsetX, offsetY, color and size the fields hold at this
            // point.
            textObject = TextObject.CreateTextObject(device, stringLength);
            textObject.SetText(textString);
            textObject.SetAll(offsetX, offsetY, color, size);
        }

        /// <summary>
        /// Sets textObject.size directly instead of calling SetSize as the sizeX and sizeY setters
        /// do.
        /// </summary>
        public void Resize(float sizeY)
        {
            size = sizeY;
            textObject.size = sizeY;
        }

        // Static since it fills the buffers of all instansiated buttons
        public static void ResetDeviceScript()
        {
            // Requires at least one constructed button, because allButtons is null until then.
            for (int i = 0; i < allButtons.Length; i++)
            {
                allButtons[i].FillVertexBuffer();
            }
        }

        public void FillVertexBuffer()
        {
            // Skips buttons whose buffer has not been created yet or has been disposed.
            if (vertexBuffer == null) return;
            if (vertexBuffer.Disposed) return;
            
            // Lock(0, 0) maps the whole buffer, and the loop writes all four vertices.
            UserVertexFormats.PTvertex[] data = (UserVertexFormats.PTvertex[]) vertexBuffer.Lock(0, 0);
            
            for (int i = 0; i < vertPos.Length; i++)
            {
                data[i].position = vertPos[i];
                data[i].tex0 = vertTex[i];
            }
            vertexBuffer.Unlock();

            GraphicsStream indexStream = indexBuffer.Lock(0, 0, 0);
            for (int i = 0; i < indices.Length; i++) indexStream.Write(indices[i]);
            indexBuffer.Unlock();
            
        }

        public void RenderButton(Device device, float offsetX, float offsetY, System.Drawing.Color color, 
                                 bool isCurrent, Texture texAdd, Texture texAddNM, int indexNum, 
                                 Counter counter, Camera camera, LightProperties light)
        {
            // The arguments overwrite the stored offset and colour every frame.
            SetOffset(offsetX, offsetY, color);

            UpdateEffect(counter, isCurrent, indexNum, texAdd, texAddNM);
            effect.CommitChanges();
            DrawPrimitives(device, counter);

            if (textObject != null)
            {
                float adjust = 1.0f;
                // Label height is 80% of the button height times the hover factor. It is centred
                // horizontally and placed 10% of the height below the offset, raised by
                // 0.3*sizeY*(adjust-1) as the button grows: with sizeY 0.07 and adjust 1.1 that is
                // offsetY + 0.007 - 0.0021.
                if (indexNum >= 0) adjust = sizeAdjust[indexNum];
                textObject.SetSize(size * 0.8f * adjust);
                textObject.SetOffset(offsetX + (sizeX - textObject.sizeX) / 2,
                     offsetY + sizeY * 0.1f - sizeY * 0.3f * (adjust - 1));
                textObject.SetColor(System.Drawing.Color.White);
                // The label's transparency follows the alpha of the button colour.
                textObject.UpdateEffect(isCurrent, color.A / 255.0f, camera, light, counter);
                textObject.effect.CommitChanges();
                textObject.DrawPrimitives(device, counter);
            }
        }

        public void UpdateEffect(Counter counter, bool isCurrent, int indexNum, Texture texAdd, Texture texAddNM)
        {
            effect.SetValue("tex0", texture);
            effect.SetValue("normalMap", normalMapTexture);

            if (texAdd != null) effect.SetValue("texAdd", texAdd);
            if (texAddNM != null) effect.SetValue("texAddNM", texAddNM);

            if (indexNum >= 0)
            {
                if (isCurrent)
                {
                    // The current button eases toward 1.1 at 6*dt*(1.1-s) per frame: s=1.0 and
                    // dt=0.016 give 1.0096. The clamp stops a large dt from overshooting. Other
                    // buttons shrink back toward 1.0 at a third of that rate.
                    sizeAdjust[indexNum] += 0.3f * counter.dt * (1.1f - sizeAdjust[indexNum]) * 20.0f;
                    sizeAdjust[indexNum] = Math.Min(1.1f, sizeAdjust[indexNum]);
                }
                else
                {
                    sizeAdjust[indexNum] -= 0.1f * counter.dt * (sizeAdjust[indexNum] - 1.0f) * 20.0f;
                    sizeAdjust[indexNum] = Math.Max(1.0f, sizeAdjust[indexNum]);
                }

                effect.SetValue("size", size * sizeAdjust[indexNum]);
                // Shifting left and up by half the extra width and height keeps the enlarged quad
                // centred on its unscaled position.
                effect.SetValue("offsetX", offsetX - (sizeX / 2) * (sizeAdjust[indexNum] - 1.0f));
                effect.SetValue("offsetY", offsetY - (sizeY / 2) * (sizeAdjust[indexNum] - 1.0f));
            }
            else
            {
                effect.SetValue("size", size);
                effect.SetValue("offsetX", offsetX);
                effect.SetValue("offsetY", offsetY);
            }

            // Passes screen aspect over image aspect, the reciprocal of the factor used by sizeX.
            effect.SetValue("aspect", GameSetup.aspect / aspect);

            effect.SetValue("colorAdd", color);

            effect.SetValue("sLight", new ColorValue(1f, 0.9f, 0.5f));
            effect.SetValue("dLight", new ColorValue(0.9f, 0.9f, 0.9f));
            effect.SetValue("sLightPower", 16.0f);
            effect.SetValue("eyePos", new Vector4(0, 0, -1, 0));

            // Light direction circles slowly over time, with a period of 4π ≈ 12.6 seconds: x
            // ranges over -0.1..1.9 and y over -1.5..0.5, with z fixed at 3 before normalizing.
            Vector4 lightDirT = new Vector4(FMath.Cos(counter.timeSecs / 2) + 0.9f,
                                      FMath.Sin(counter.timeSecs / 2) - 0.5f, 3, 0);
            lightDirT.Normalize();
            effect.SetValue("lightDirT", lightDirT);
        }
    }
}
