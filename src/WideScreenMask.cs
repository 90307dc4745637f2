/*
 * Draws two horizontal bands across the bottom and top of the -1 to 1 screen range and tracks a
 * state for rolling them in or out. StartMasking and StartUnmasking record times from the Counter.
 * UpdateMasking compares the current time with those times to settle the flags, and UpdateEffect
 * passes the flags, times and roll duration to the effect. FillVertexBuffer writes the eight fixed
 * corners and twelve indices into buffers that must already exist.
 */
using Microsoft.DirectX;
using Microsoft.DirectX.Direct3D;

namespace RollinCoaster
{
    public class WideScreenMask : GenericSceneObject{
        public Vector3[] vertPos;
        public short[] indices;
        /// <summary>
        /// The start and stop times begin at float.MinValue, so any current time exceeds them.
        /// maskRollTime is the roll duration in seconds.
        /// </summary>
        public float maskStartTime, maskStopTime, maskRollTime;
        /// <summary>
        /// isMasked stays set while the mask is shown or rolling. isMasking and isUnmasking mark
        /// the roll direction, and none of these methods sets both at once.
        /// </summary>
        public bool isMasked, isMasking, isUnmasking;


        public WideScreenMask(){

            maskStartTime = float.MinValue;
            maskStopTime = float.MinValue;
            maskRollTime = 1.5f;

            isMasked = false;
            isMasking = false;
            isUnmasking = false;


            effectFilename = "widemasktech.fx";

            vertexType = typeof(UserVertexFormats.Position);
            vertexFormat = UserVertexFormats.Position.FVF;
            elements = UserVertexFormats.Position.elements;

            vertexCount = 8;
            indicesCount = 12;
            triangleCount = 4;

            isVisible = true;


            // Each band covers 0.2 of the 2-unit screen height, which is 10% of the screen per
            // band.
            float bandSize = 0.2f;


            // Vertices 0-3 form the bottom band and 4-7 the top one; both bands use the same
            // winding order.
            vertPos = new Vector3[8];
            vertPos[0] = new Vector3(-1.0f, -1.0f, 0.0f);
            vertPos[1] = new Vector3(-1.0f, -1.0f + bandSize, 0.0f);
            vertPos[2] = new Vector3(1.0f, -1.0f + bandSize, 0.0f);
            vertPos[3] = new Vector3(1.0f, -1.0f, 0.0f);

            vertPos[4] = new Vector3(-1.0f, 1.0f, 0.0f);
            vertPos[5] = new Vector3(1.0f, 1.0f, 0.0f);
            vertPos[6] = new Vector3(1.0f, 1.0f - bandSize, 0.0f);
            vertPos[7] = new Vector3(-1.0f, 1.0f - bandSize, 0.0f);



            indices = new short[12];
            int index = 0;
            indices[index++] = 0;
            indices[index++] = 1;
            indices[index++] = 2;
            indices[index++] = 0;
            indices[index++] = 2;
            indices[index++] = 3;

            indices[index++] = 4;
            indices[index++] = 5;
            indices[index++] = 6;
            indices[index++] = 4;
            indices[index++] = 6;
            indices[index++] = 7;


        }//WideScreenMask();



        /// <summary>
        /// These setters switch state at once with no roll, and UpdateMasking then has no roll to
        /// finish.
        /// </summary>
        public void SetIsMasked(){
            isMasking = false;
            isUnmasking = false;
            isMasked = true;

        }
        public void SetIsUnmasked(){
            isMasking = false;
            isUnmasking = false;
            isMasked = false;
        }


        public void StartMasking(Counter counter){

            maskStartTime = counter.timeSecsTrue;
            isMasking = true;
            isMasked = true;
            isUnmasking = false;


        }//StartMasking(Counter counter)

        public void StartUnmasking(Counter counter){
            // The stop time is now plus the roll time. Example: called at 10 s with maskRollTime
            // 1.5, the mask clears once timeSecsTrue exceeds 11.5.
            maskStopTime = counter.timeSecsTrue + maskRollTime;
            isMasked = true;
            isMasking = false;
            isUnmasking = true;
        }//StartUnmasking(Counter counter)

        public void UpdateMasking(Counter counter){

            // Without a mask there is no roll to settle.
            if (!isMasked)
                return;

            if (isUnmasking & counter.timeSecsTrue > maskStopTime){
                isMasked = false;
                isUnmasking = false;
                isMasking = false;
            }else if (isMasking & counter.timeSecsTrue > maskStartTime + maskRollTime){
                isMasked = true;
                isUnmasking = false;
                isMasking = false;
            }



        }//UpdateMasking(Counter counter)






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
            // isMasked is not passed; the effect gets the current true time plus the start, stop
            // and roll times.
            effect.SetValue("timeSecs", counter.timeSecsTrue);
            effect.SetValue("isMasking", isMasking);
            effect.SetValue("isUnmasking", isUnmasking);
            effect.SetValue("maskStartTime", maskStartTime);
            effect.SetValue("maskStopTime", maskStopTime);
            effect.SetValue("maskRollTime", maskRollTime);


        }//UpdateEffect(Camera camera, LightProperties light, Counter counter)






        

    }//class WideScreenMask

}//namespace RollinCoaster
