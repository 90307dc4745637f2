/*
 * Draws a full-screen quad that covers the 3D scene with blankColor, either at a fixed alpha or
 * fading over time. StartBlanking and StartUnblanking store a start time from the Counter and set
 * the fade direction. UpdateBlanking, called with the same Counter, turns the elapsed time into
 * blankingAlpha, and UpdateEffect then passes blankColor and blankingAlpha to the effect.
 * FillVertexBuffer copies the fixed quad and its indices into buffers that must already exist.
 */
using Microsoft.DirectX;
using Microsoft.DirectX.Direct3D;

namespace RollinCoaster
{
    public class BlankScreen : GenericSceneObject{

        public Vector3[] vertPos;
        public short[] indices;
        public ColorValue blankBaseColor, blankColor;

        //A blank screen fades from the blankBaseColor, i.e., fades to
        //transparency (shows the 3D-scene instead of the blank) or to 
        //the blank color,
        //depending on the isUnblanking-property.
        //
        //Further, the blanking can be solely turned on or off,   
        //or the blanking can be performed with a fade, 
        //where the fading time determines the duration until the
        //the final color or un-blanking is reached.
        //
        //To enable such a fading, counter and blank start info must be provided.

        float blankingAlpha;
        /// <summary>
        /// Fade duration in seconds; UpdateBlanking divides the elapsed time by it, so alpha
        /// changes linearly over this span.
        /// </summary>
        public float timeToBlank;
        public bool isBlanking, isPermanent;
        /// <summary>
        /// Counter.timeSecsTrue at the moment the current fade began; UpdateBlanking measures the
        /// elapsed time from it.
        /// </summary>
        public float blankStartTime;
        public bool isUnblanking;


        public BlankScreen(){

            timeToBlank = 1.0f;
            isBlanking = false;
            isUnblanking = false;
            // Starts at 1.0, the same value a finished blanking fade reaches.
            blankingAlpha = 1.0f;


            effectFilename = "blankscreentech.fx";

            vertexType = typeof(UserVertexFormats.Position);
            vertexFormat = UserVertexFormats.Position.FVF;
            elements = UserVertexFormats.Position.elements;


            vertexCount = 4;
            indicesCount = 6;
            triangleCount = 2;

            blankBaseColor = GameSetup.fogColor;

            blankColor = GameSetup.fogColor;

            isVisible = true;


            // Corners span -1 to 1 in X and Y at depth 0: bottom-left, top-left, top-right,
            // bottom-right.
            vertPos = new Vector3[4];
            vertPos[0] = new Vector3(-1.0f, -1.0f, 0.0f);
            vertPos[1] = new Vector3(-1.0f, 1.0f, 0.0f);
            vertPos[2] = new Vector3(1.0f, 1.0f, 0.0f);
            vertPos[3] = new Vector3(1.0f, -1.0f, 0.0f);



            // Two triangles, 0-1-2 and 0-2-3, share the diagonal from corner 0 to corner 2 and
            // together cover the quad.
            indices = new short[6];
            int index = 0;
            indices[index++] = 0;
            indices[index++] = 1;
            indices[index++] = 2;
            indices[index++] = 0;
            indices[index++] = 2;
            indices[index++] = 3;


        }//BlankScreen()




        public void StartBlanking(Counter counter, float blankTime,
            Microsoft.DirectX.Direct3D.ColorValue color){

            timeToBlank = blankTime;
            isPermanent = false;
            isBlanking = true;
            isUnblanking = false;
            blankStartTime = counter.timeSecsTrue;
            blankColor = color;

        }//StartBlanking(...)



        /// <summary>
        /// Sets alpha directly with no timing; blankStartTime and timeToBlank keep their previous
        /// values.
        /// </summary>
        public void PermanentBlank(ColorValue color, float alpha){
            isBlanking = true;
            isUnblanking = false;
            isPermanent = true;
            blankColor = color;
            blankingAlpha = alpha;
        }



        /// <summary>
        /// Only the flags are cleared; blankingAlpha keeps its last value, and UpdateBlanking
        /// returns early from now on.
        /// </summary>
        public void UnBlank(){
            isBlanking = false;
            isUnblanking = false;
            isPermanent = false;

        }



        public void StartBlanking(Counter counter, float blankTime){

            StartBlanking(counter,blankTime, blankBaseColor);

        }//StartBlanking(...)



        /// <summary>
        /// Same setup as StartBlanking, but isUnblanking makes UpdateBlanking count alpha down from
        /// 1 to 0 instead of up.
        /// </summary>
        public void StartUnblanking(Counter counter, float blankTime,
            Microsoft.DirectX.Direct3D.ColorValue color){

            timeToBlank = blankTime;
            isPermanent = false;
            isBlanking = true;
            isUnblanking = true;
            blankStartTime = counter.timeSecsTrue;
            blankColor = color;

        }//StartUnblanking(...)

        public void StartUnblanking(Counter counter, float blankTime){

            StartUnblanking(counter,blankTime, blankBaseColor);

        }//StartUnblanking(...)



        public void UpdateBlanking(Counter counter){

            if (!isBlanking)
                return;

            // Example: with timeToBlank 2 and 0.5 s elapsed, alpha is 0.25 when blanking and 0.75
            // when unblanking.
            float visibleTime = counter.timeSecsTrue - blankStartTime;

            // The extra 0.1 s lets updates just past timeToBlank store the clamped end value (1
            // when blanking, 0 when unblanking) before the fade is marked finished. After that,
            // alpha is no longer changed.
            if (visibleTime > timeToBlank + 0.1f){
                //blanking is over
                isBlanking = false;
                isUnblanking = false;

            }else{

                if (isUnblanking){
                    blankingAlpha = 1.0f - visibleTime / timeToBlank;
                }else{
                    blankingAlpha = visibleTime / timeToBlank;
                }

                // The clamps handle elapsed times past timeToBlank. A blankTime of 0 with some
                // time elapsed gives an infinite ratio, which these lines turn into 1, or 0 when
                // unblanking.
                if (blankingAlpha < 0.0f) blankingAlpha = 0.0f;
                if (blankingAlpha > 1.0f) blankingAlpha = 1.0f;


            }//else

        }//UpdatBlanking



        /// <summary>
        /// vertexBuffer and indexBuffer must already hold room for 4 vertices and 6 16-bit indices.
        /// Lock(0, 0) returns the whole vertex buffer as an array of the Position format.
        /// </summary>
        public void FillVertexBuffer(){


            UserVertexFormats.Position[] vertexData =
                (UserVertexFormats.Position[])vertexBuffer.Lock(0, 0);


            for (int n = 0; n < vertPos.Length; n++){
                vertexData[n].position = vertPos[n];

            }

            vertexBuffer.Unlock();


            GraphicsStream gSI = indexBuffer.Lock(0, 0, LockFlags.None);


            for (int n = 0; n < indices.Length; n++){
                gSI.Write(indices[n]);
            }//for

            indexBuffer.Unlock();

        }//FillVertexBuffer()


        public override void UpdateEffect(Camera camera, LightProperties light, Counter counter){

            effect.SetValue("blankingColor", blankColor);
            effect.SetValue("blankingAlpha", blankingAlpha);


        }//UpdateEffect(Camera camera, LightProperties light, Counter counter)

        public void UnPermanent(){
            isPermanent = false;
        }

    }//class BlankScreen
}
