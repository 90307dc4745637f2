/*
 * Builds and draws a point-sprite particle system of thrown lava stones whose launch parameters
 * and visible count follow a lava fraction. An Init method sets the parameter endpoints, then
 * FillVertexBuffer writes all maxNumParticles vertices in random-sized batches. Each batch blends
 * the endpoints by its position in the buffer and computes its lifetime from the ballistic fall of
 * its particles. DrawParticles shows the first numParticles vertices as chosen by
 * UpdateNumParticles, and UpdateEffect supplies the camera, acceleration and time to the effect.
 */
using System;

using Microsoft.DirectX;
using Microsoft.DirectX.Direct3D;

namespace RollinCoaster
{
    public class StonesParticles : GenericSceneObject
    {
        /// <summary>
        /// Count drawn from the start of the buffer; later vertices carry stronger launch settings,
        /// so raising it adds the more violent stones.
        /// </summary>
        public int numParticles;

        public int maxNumParticles;

        public Vector3 initialVelocity;
        public Vector3 initialPos;

        public Vector3 velocityVariation;
        public Vector3 posVariation;

        public Vector3 initialVelocityMin;
        public Vector3 initialVelocityMax;
        public float initialHeightMin;
        public float initialHeightMax;

        public Vector3 velocityVariationMin;
        public Vector3 velocityVariationMax;

        public Vector3 posVariationMin;
        public Vector3 posVariationMax;

        public Vector3 acceleration;

        public float size;
        public float sizeVariation;


		/// <summary>
		/// Starts with menu parameters so the object can be filled and drawn before a level
		/// supplies its own.
		/// </summary>
		public StonesParticles(Random rand)
		{
			maxNumParticles = 200;
			numParticles = 40;

			effectFilename = "stonesparticletech.fx";
			textureFilename = "particles/lavastoneparticle.png";
			vertexType = typeof(UserVertexFormats.ParticleVertex);
			vertexFormat = UserVertexFormats.ParticleVertex.FVF;
			elements = UserVertexFormats.ParticleVertex.elements;

			InitMenu();
		}




        public void InitLevel(Level level)
        {
            Vector3 center = level.Map2Level(new Vector3(128.0f, 0.0f, 128.0f));

            initialHeightMin = GameSetup.GetWorldHeight(level.worldXSize) * 0.5f;
            initialHeightMax = GameSetup.GetWorldHeight(level.worldXSize) * 0.9f;
            initialPos = new Vector3(center.X, GameSetup.GetWorldHeight(level.worldXSize) * 0.9f, center.Z);

            // Level-space extent of 10 map units; spread runs from a tenth of it to all of it as
            // the fraction rises.
            Vector3 dTemp = level.Map2Level(new Vector3(10.0f, 0.0f, 10.0f)) - level.Map2Level(new Vector3(0.0f, 0.0f, 0.0f));
            posVariationMin = new Vector3(dTemp.X / 10.0f, 0.0f, dTemp.Z / 10.0f);
            posVariationMax = new Vector3(dTemp.X, 0.0f, dTemp.Z);
            posVariation = new Vector3(0.0f, 0.0f, 0.0f);

            initialVelocityMin = new Vector3(0.0f, 300.0f, 0.0f);
            initialVelocityMax = new Vector3(0.0f, 500.0f, 0.0f);
            initialVelocity = new Vector3(0.0f, 8.0f, 0.0f);


            velocityVariationMin = new Vector3(100.0f, 100.0f, 100.0f);
            velocityVariationMax = new Vector3(150.0f, 200.0f, 150.0f);
            velocityVariation = new Vector3(7.0f, 3.0f, 7.0f);

            acceleration = new Vector3(0.0f, -70.0f, 0.0f);

            size = 150.0f;
            sizeVariation = 45.0f;
        }

        /// <summary>
        /// Matches InitLevel apart from higher upward launch speeds and larger points.
        /// </summary>
        public void InitLevelEruption(Level level)
        {
            Vector3 center = level.Map2Level(new Vector3(128.0f, 0.0f, 128.0f));

            initialHeightMin = GameSetup.GetWorldHeight(level.worldXSize)* 0.5f;
            initialHeightMax = GameSetup.GetWorldHeight(level.worldXSize)* 0.9f;
            initialPos = new Vector3(center.X, GameSetup.GetWorldHeight(level.worldXSize) * 0.9f, center.Z);

			Vector3 dTemp = level.Map2Level(new Vector3(10.0f, 0.0f, 10.0f)) - level.Map2Level(new Vector3(0.0f, 0.0f, 0.0f));
            posVariationMin = new Vector3(dTemp.X / 10.0f, 0.0f, dTemp.Z / 10.0f);
            posVariationMax = new Vector3(dTemp.X, 0.0f, dTemp.Z);
            posVariation = new Vector3(0.0f, 0.0f, 0.0f);

            initialVelocityMin = new Vector3(0.0f, 400.0f, 0.0f);
            initialVelocityMax = new Vector3(0.0f, 700.0f, 0.0f);
            initialVelocity = new Vector3(0.0f, 8.0f, 0.0f);


            velocityVariationMin = new Vector3(100.0f, 100.0f, 100.0f);
            velocityVariationMax = new Vector3(150.0f, 200.0f, 150.0f);
            velocityVariation = new Vector3(7.0f, 3.0f, 7.0f);

            acceleration = new Vector3(0.0f, -70.0f, 0.0f);

            size = 250.0f;
            sizeVariation = 45.0f;
        }

        /// <summary>
        /// Works in raw map coordinates and gives the working values defaults, so the menu view is
        /// filled without a Level.
        /// </summary>
        public void InitMenu()
        {
            initialHeightMin = GameSetup.worldMapHeight * 0.7f;
            initialHeightMax = GameSetup.worldMapHeight * 0.9f;
            initialPos = new Vector3(128.0f, GameSetup.worldMapHeight, 128.0f);

            posVariationMin = new Vector3(0.0f, 0.0f, 0.0f);
            posVariationMax = new Vector3(5.0f, 0.0f, 5.0f);
            posVariation = new Vector3(4.0f, 0.0f, 4.0f);

            initialVelocityMin = new Vector3(0.0f, 15.0f, 0.0f);
            initialVelocityMax = new Vector3(0.0f, 20.0f, 0.0f);
            initialVelocity = new Vector3(0.0f, 8.0f, 0.0f);


            velocityVariationMin = new Vector3(4.0f, 3.0f, 4.0f);
            velocityVariationMax = new Vector3(7.0f, 7.0f, 7.0f);
            velocityVariation = new Vector3(7.0f, 3.0f, 7.0f);

            acceleration = new Vector3(0.0f, -5.0f, 0.0f);

            size = 4.0f;
            sizeVariation = 3.9f;

        }

        /// <summary>
        /// Linear blend with no remap; 0 gives the Min endpoints and 1 gives the Max endpoints.
        /// FillVertexBuffer passes values in [0, 1).
        /// </summary>
        public void UpdateForLavaFraction(float lavaFraction)
        {
            initialVelocity = lavaFraction * initialVelocityMax +
                (1.0f - lavaFraction) * initialVelocityMin;
            initialPos.Y = lavaFraction * initialHeightMax +
                (1.0f - lavaFraction) * initialHeightMin;
            velocityVariation = lavaFraction * velocityVariationMax +
                (1.0f - lavaFraction) * velocityVariationMin;
            posVariation = lavaFraction * posVariationMax +
                (1.0f - lavaFraction) * posVariationMin;
        }

        public void UpdateNumParticles(float lavaFraction)
        {
            // Clamps only from above; for example, 0.5 gives 100 of 200 particles.
            float fraction = lavaFraction;
            if (lavaFraction > 1.0f)
                fraction = 1.0f;
            numParticles = (int)(maxNumParticles * fraction);
        }

        /// <summary>
        /// Solves dist + vel*t + acc*t²/2 = 0 for the positive root, which is the time for a stone
        /// to fall dist below its launch point. posVariation.Y is zero in every Init method, so
        /// dist is the launch height. For example, vel 400, acc -70 and dist 1000 give d =
        /// 160000+140000 = 300000 and a lifetime of (-400-547.7)/-70 ≈ 13.5. The value 10 is the
        /// fallback when d is not positive.
        /// </summary>
        public float CalcLifetime()
        {
            float acc = acceleration.Y;
            float dist = initialPos.Y - posVariation.Y;
            float vel = initialVelocity.Y + velocityVariation.Y;

            float lifeTime = 10.0f;

            float d = vel * vel - 2 * acc * dist;
            if (d > 0.0f)
                lifeTime = (-vel - FMath.Sqrt(d)) / acc;
            return lifeTime;
        }

        /// <summary>
        /// Keeps an existing undisposed buffer. On failure it shows a message and leaves
        /// vertexBuffer unchanged.
        /// </summary>
        public void CreateVertexBuffer(Device device)
        {
            if (vertexBuffer != null)
                if (!vertexBuffer.Disposed)
                    return;

            if (vertexDeclaration == null)
            {
                vertexDeclaration = new VertexDeclaration(device, elements);
            }

            try
            {
                vertexBuffer = new VertexBuffer(vertexType, maxNumParticles,
                    device, Usage.Dynamic | Usage.WriteOnly | Usage.Points,
                    vertexFormat,
                    Pool.Default);
                CommonTasks.AddVB(vertexBuffer);
            }
            catch (Exception e)
            {
                System.Windows.Forms.MessageBox.Show(
                    "Unable to allocate vertex buffer. \nException: " + e.Message);
            }

        }


        public Vector3 RandomVector11(Random rand)
        {
            Vector3 v = new Vector3((float)rand.NextDouble() * 2.0f - 1.0f,
                (float)rand.NextDouble() * 2.0f - 1.0f,
                (float)rand.NextDouble() * 2.0f - 1.0f);
            return v;
        }

        public Vector3 RandomVector01(Random rand)
        {
            Vector3 v = new Vector3((float)rand.NextDouble(),
                (float)rand.NextDouble(),
                (float)rand.NextDouble());
            return v;
        }

        /// <summary>
        /// Requires a buffer from CreateVertexBuffer and writes every vertex; the working fields
        /// are left at the last batch's blend.
        /// </summary>
        public void FillVertexBuffer(Random rand)
        {
            UserVertexFormats.ParticleVertex[] verts = (UserVertexFormats.ParticleVertex[])
                vertexBuffer.Lock(0, LockFlags.None);

            int particle = 0;
            while (particle < maxNumParticles)
            {
                // 200/13 is 15, so batches hold 0 to 14 particles; 0 is raised to 1, and the size
                // is then trimmed to the slots left.
                int num = rand.Next(maxNumParticles / 13);
                if (num < 1)
                    num = 1;

                num = Math.Min(num, maxNumParticles - particle);

                // The batch's start index sets its fraction, tying stronger launches to later
                // buffer slots.
                UpdateForLavaFraction((float)particle / maxNumParticles);

                float lifeTime = CalcLifetime();
                // Shared by the whole batch, so its stones appear together at a random point
                // within one lifetime.
                float creationTime = (float)rand.NextDouble() * lifeTime;

                for (int i = 0; i < num; ++i)
                {
                    // Position and velocity spread are scaled per component by independent values
                    // in [-1, 1); size varies by up to plus or minus sizeVariation.
                    verts[particle].initialPositionLocal = initialPos +
                        FMath.MulPiece(posVariation, RandomVector11(rand));
                    verts[particle].initialVelocity = initialVelocity +
                        FMath.MulPiece(velocityVariation, RandomVector11(rand));
                    verts[particle].particleSize = size + sizeVariation *
                        ((float)rand.NextDouble() * 2.0f - 1.0f);
                    verts[particle].lifeTime = lifeTime;
                    verts[particle].creationTime = creationTime;

                    ++particle;
                }
            }


            vertexBuffer.Unlock();
        }

        public void DrawPrimitives(Device device, Counter counter)
        {
            throw new Exception("Use DrawPartivles instead");

        }



        /// <summary>
        /// Skips drawing when numParticles is zero; otherwise it draws that prefix of the buffer in
        /// every effect pass.
        /// </summary>
        public void DrawParticles(Device device)
        {
            if (numParticles == 0)
                return;
            device.VertexDeclaration = vertexDeclaration;

            int passes = effect.Begin(0);
            for (int i = 0; i < passes; i++)
            {
                effect.BeginPass(i);

                device.SetStreamSource(0, vertexBuffer, 0);


                device.DrawPrimitives(PrimitiveType.PointList, 0, numParticles);

                effect.EndPass();
            }
            effect.End();


        }

        /// <summary>
        /// The vertices are never updated after filling, so accel and timeSecs are what the effect
        /// uses to advance the stones each frame.
        /// </summary>
        public override void UpdateEffect(Camera camera, LightProperties light,
            Counter counter)
        {
            effect.SetValue("viewProj", camera.viewProj);
            effect.SetValue("tex0", texture);
            effect.SetValue("eyePos", FMath.Vector3To4Pos(camera.pos));
            effect.SetValue("accel", FMath.Vector3To4Pos(acceleration));

            effect.SetValue("timeSecs", counter.timeSecs);
            effect.SetValue("viewportHeight", GameSetup.windowSizeY);

        }



        public class Stone : GenericSceneObject
        {
            public Stone()
            {
            }
        }
    }
}
