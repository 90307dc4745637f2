/*
 * Sets up snow as a point list in which each vertex holds one particle's start position, start
 * velocity, lifetime, creation time and size. FillVertexBuffer draws all of these at random in one
 * pass, and nothing here changes them afterwards. Each frame, UpdateEffect passes the camera,
 * acceleration, current time and ranges to the effect, and DrawParticles renders numParticles
 * points in every effect pass. CreateVertexBuffer must run before FillVertexBuffer, and
 * CreateEffect and UpdateEffect before DrawParticles.
 */
using System;
using Microsoft.DirectX;
using Microsoft.DirectX.Direct3D;

namespace RollinCoaster
{
    public class SnowingParticles{
        public int numParticles;
        public Vector3 initialVelocity;
        public Vector3 initialVelocityVariation;
        public Vector3 acceleration;
        public float size, sizeVariation, snowRange, heightRange;
        public Effect effect;
        public Texture texture;
        public Type vertexFormatStructureType;
        public VertexFormats vertexFormat;
        public VertexElement[] elements;
        public VertexDeclaration vertexDeclaration;
        public VertexBuffer vertexBuffer;


        public SnowingParticles(){
            numParticles = GameSetup.numberOfSnowingParticles;
            initialVelocity = GameSetup.snowingVelocity;
            // The variation equals the base velocity in X and Z, so each of those components lands
            // between 0 and twice its base value; Y varies by only 30% of its base.
            initialVelocityVariation.X = initialVelocity.X;
            initialVelocityVariation.Z = initialVelocity.Z;
            initialVelocityVariation.Y = initialVelocity.Y * 0.3f;
            acceleration = GameSetup.snowingAcceleration;
            // Sizes fall between 2.1 and 3.9, that is 3 plus or minus 0.9.
            size = 3.0f;
            sizeVariation = size * 0.3f;
            // Particles spread over X and Z from -100 to 100 and start at height 15.
            snowRange = 100.0f;
            heightRange = 15.0f;
            effect = null;
            texture = null;

            vertexFormatStructureType = typeof(UserVertexFormats.ParticleVertex);
            vertexFormat = UserVertexFormats.ParticleVertex.FVF;
            elements = UserVertexFormats.ParticleVertex.elements;
            
            vertexBuffer = null;

        }//SnowingParticles()

        /// <summary>
        /// Example: with acceleration.Y 0, heightRange 15 and fallVelocity 5, the ratio is 0, below
        /// 0.001, so the lifetime is 2*15/5 = 6 s. A ratio of 0.001 or more returns a fixed 10 s.
        /// </summary>
        public float CalcLifetime(float fallVelocity){

            float gAcc = acceleration.Y;
            if (gAcc / fallVelocity < 0.001f){
                float lifeTime = 2.0f * heightRange / fallVelocity;
                return lifeTime;
            }else{
                return 10.0f;
            }

        }



        public void CreateVertexBuffer(Device device){

            // The declaration is created once and kept. The buffer is recreated only when it is
            // missing or disposed, so repeated calls reuse a live buffer.
            if (vertexDeclaration == null){
                vertexDeclaration = new VertexDeclaration(device, elements);
            }

            if (vertexBuffer != null)
                if (!vertexBuffer.Disposed)
                    return;

            // One vertex per particle, in the default pool, dynamic and write-only and flagged for
            // point data, then passed to CommonTasks.AddVB.
            vertexBuffer = new VertexBuffer(vertexFormatStructureType, numParticles, device,
                Usage.Dynamic | Usage.Points | Usage.WriteOnly, vertexFormat, Pool.Default);

            CommonTasks.AddVB(vertexBuffer);

        }//CreateVertexBuffer(Device device)

        public void FillVertexBuffer(){

            // Each fill gets a new Random seeded from the clock, so each call produces a different
            // layout.
            Random rnd = new Random();


            // Needs a buffer from CreateVertexBuffer; the locked array covers numParticles
            // vertices.
            UserVertexFormats.ParticleVertex[] dataArray =
                (UserVertexFormats.ParticleVertex[])vertexBuffer.Lock(0, LockFlags.None);

            Vector3 curVelocity = new Vector3();

            for (int n = 0; n < numParticles; n++){

                /*The particles are randomly distributed over a quadratic area around
                 *the camera, that is reinitializied every time a new snowing object
                 *is created.*/


                float xCoord = 2.0f * snowRange * (float)rnd.NextDouble() - snowRange;
                float zCoord = 2.0f * snowRange * (float)rnd.NextDouble() - snowRange;
                float yCoord = heightRange;
                                                       

                //record position
                dataArray[n].initialPositionLocal = new Vector3(xCoord,
                                                                yCoord,
                                                                zCoord);

                
                // Each component is the base plus the variation times a factor in [-1, 1).
                // Example: base X 2 with variation 2 gives an X speed between 0 and 4.
                curVelocity.X = initialVelocity.X + initialVelocityVariation.X
                    *((float)rnd.NextDouble() * 2.0f - 1.0f);
                curVelocity.Y = initialVelocity.Y + initialVelocityVariation.Y
                    *((float)rnd.NextDouble() * 2.0f - 1.0f);
                curVelocity.Z = initialVelocity.Z + initialVelocityVariation.Z
                    *((float)rnd.NextDouble() * 2.0f - 1.0f);

                dataArray[n].initialVelocity = new Vector3(curVelocity.X,
                                                            curVelocity.Y,
                                                            curVelocity.Z);


                // The lifetime depends on each particle's own Y speed, and creationTime is drawn
                // at random from [0, lifetime).
                dataArray[n].lifeTime = CalcLifetime(curVelocity.Y);
                dataArray[n].creationTime =
                    dataArray[n].lifeTime * (float)rnd.NextDouble();


                dataArray[n].particleSize = size + sizeVariation
                    * ((float)rnd.NextDouble() * 2.0f - 1.0f);
            }//for
            

            vertexBuffer.Unlock();

        }//FillVertexBuffer()



        public void CreateEffect(Device device){

            effect = CommonTasks.CreateEffect(device, "snowingtech.fx");


        }//CreateEffect(Device device)


        public void LoadTexture(Device device){
            texture = CommonTasks.LoadTexture(device, "particles/snowflake.dds");

        }//LoadTexture(Device device)

        public void UpdateEffect(Camera camera, LightProperties light, Counter counter){
            // camera and counter are dereferenced, so both must be non-null. The time passed is
            // counter.timeSecs, not timeSecsTrue.
            effect.SetValue("viewProj", camera.viewProj);
            effect.SetValue("tex0", texture);
            effect.SetValue("eyePos", FMath.Vector3To4Pos(camera.pos));
            effect.SetValue("accel", FMath.Vector3To4Pos(acceleration));
            effect.SetValue("timeSecs", counter.timeSecs);
            effect.SetValue("viewportHeight", GameSetup.windowSizeY);
            effect.SetValue("viewRange", snowRange);
            effect.SetValue("heightRange", heightRange);

        }

        public void DrawParticles(Device device){
            device.VertexDeclaration = vertexDeclaration;

            // Parameters from UpdateEffect must be set before Begin, because no CommitChanges is
            // called inside the passes.
            int numPasses = effect.Begin(0);
            for (int n = 0; n < numPasses; n++){
                effect.BeginPass(n);

                device.SetStreamSource(0, vertexBuffer, 0);
                device.DrawPrimitives(PrimitiveType.PointList, 0, numParticles);


                effect.EndPass();
            }//for

            effect.End();


        }//DrawParticles(Device device)
        

    }//class SnowingParticles

}//namespace RollinCoaster
