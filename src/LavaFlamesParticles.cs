/*
 * Builds and draws a point-sprite particle system of lava flames whose launch height, speed,
 * spread and count follow a single lava fraction. One of InitLevel, InitLevelEruption or InitMenu
 * sets the min/max parameter endpoints. CreateVertexBuffer then allocates a buffer of
 * maxNumParticles points, and FillVertexBuffer writes every point once, blending the parameters
 * per batch through UpdateForLavaFraction. The vertices hold only starting state, creation time
 * and lifetime. DrawParticles draws the first numParticles of them, as set by UpdateNumParticles,
 * while UpdateEffect passes the camera, acceleration and current time to the effect.
 */
using System;

using Microsoft.DirectX;
using Microsoft.DirectX.Direct3D;

namespace RollinCoaster
{
    public class LavaFlamesParticles : GenericSceneObject
    {
        /// <summary>
        /// Number of points DrawParticles submits, always counted from the start of the buffer.
        /// Because FillVertexBuffer writes the mildest particles first, raising this reveals
        /// progressively stronger ones.
        /// </summary>
        public int numParticles;

        /// <summary>
        /// Capacity of the vertex buffer; FillVertexBuffer writes exactly this many vertices.
        /// </summary>
        public int maxNumParticles;

        /// <summary>
        /// Working values used when generating a batch; UpdateForLavaFraction overwrites them by
        /// blending the Min and Max endpoints below.
        /// </summary>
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
		/// Starts with menu parameters so the object is usable before any level is loaded; a level
		/// must call InitLevel or InitLevelEruption to replace them.
		/// </summary>
		public LavaFlamesParticles(Random rand)
		{
			maxNumParticles = 300;
			numParticles = 40;

			effectFilename = "lavaparticletech.fx";
			textureFilename = "particles/lavaflameparticle.png";
			vertexType = typeof(UserVertexFormats.ParticleVertex);
			vertexFormat = UserVertexFormats.ParticleVertex.FVF;
			elements = UserVertexFormats.ParticleVertex.elements;

			InitMenu();
		}




        public void InitLevel(Level level)
        {
            // Map point (128, 0, 128) converted to level space serves as the horizontal origin of
            // the emitter.
            Vector3 center = level.Map2Level(new Vector3(128.0f, 0.0f, 128.0f));

            initialHeightMin = GameSetup.GetWorldHeight(level.worldXSize) * 0.4f;
            initialHeightMax = GameSetup.GetWorldHeight(level.worldXSize) * 0.8f;
            initialPos = new Vector3(center.X, GameSetup.GetWorldHeight(level.worldXSize) * 0.9f, center.Z);

            // Level-space extent of 5 map units; spread grows from a tenth of it at the lowest
            // fraction to all of it at the highest.
            Vector3 dTemp = level.Map2Level(new Vector3(5.0f, 0.0f, 5.0f)) - level.Map2Level(new Vector3(0.0f, 0.0f, 0.0f));
            posVariationMin = new Vector3(dTemp.X / 10.0f, 0.0f, dTemp.Z / 10.0f);
            posVariationMax = new Vector3(dTemp.X, 0.0f, dTemp.Z);
            posVariation = new Vector3(0.0f, 0.0f, 0.0f);

            initialVelocityMin = new Vector3(0.0f, 400.0f, 0.0f);
            initialVelocityMax = new Vector3(0.0f, 300.0f, 0.0f);
            initialVelocity = new Vector3();


            velocityVariationMin = new Vector3(20.0f, 50.0f, 20.0f);
            velocityVariationMax = new Vector3(7.0f, 50.0f, 7.0f);
            velocityVariation = new Vector3();

            acceleration = new Vector3(0.0f, -80.0f, 0.0f);

            size = 2000.0f;
            sizeVariation = 0.0f;
        }

        /// <summary>
        /// Same layout as InitLevel, but with faster launch speeds, a wider 6-unit spread and
        /// larger points.
        /// </summary>
        public void InitLevelEruption(Level level)
        {
            Vector3 center = level.Map2Level(new Vector3(128.0f, 0.0f, 128.0f));

            initialHeightMin = GameSetup.GetWorldHeight(level.worldXSize) * 0.4f;
            initialHeightMax = GameSetup.GetWorldHeight(level.worldXSize) * 0.9f;
            initialPos = new Vector3(center.X, GameSetup.GetWorldHeight(level.worldXSize) * 0.9f, center.Z);

            Vector3 dTemp = level.Map2Level(new Vector3(6.0f, 0.0f, 6.0f)) - level.Map2Level(new Vector3(0.0f, 0.0f, 0.0f));
            posVariationMin = new Vector3(dTemp.X / 10.0f, 0.0f, dTemp.Z / 10.0f);
            posVariationMax = new Vector3(dTemp.X, 0.0f, dTemp.Z);
            posVariation = new Vector3(0.0f, 0.0f, 0.0f);

            initialVelocityMin = new Vector3(0.0f, 1000.0f, 0.0f);
            initialVelocityMax = new Vector3(0.0f, 3000.0f, 0.0f);
            initialVelocity = new Vector3();

            velocityVariationMin = new Vector3(100.0f, 1000.0f, 100.0f);
            velocityVariationMax = new Vector3(30.0f, 2000.0f, 30.0f);
            velocityVariation = new Vector3();

            acceleration = new Vector3(0.0f, -80.0f, 0.0f);

            size = 3000.0f;
            sizeVariation = 0.0f;
        }

        /// <summary>
        /// Uses raw map coordinates rather than Map2Level and gives the working values nonzero
        /// defaults, so the menu scene looks right even before UpdateForLavaFraction runs.
        /// </summary>
        public void InitMenu()
        {
            initialHeightMin = GameSetup.worldMapHeight * 0.4f;
            initialHeightMax = GameSetup.worldMapHeight * 0.7f;
            initialPos = new Vector3(128.0f, GameSetup.worldMapHeight, 128.0f);

            posVariationMin = new Vector3(0.0f, 0.0f, 0.0f);
            posVariationMax = new Vector3(4.5f, 0.0f, 4.5f);
            posVariation = new Vector3(4.0f, 0.0f, 4.0f);

            initialVelocityMin = new Vector3(0.0f, 15.0f, 0.0f);
            initialVelocityMax = new Vector3(0.0f, 18.0f, 0.0f);
            initialVelocity = new Vector3(0.0f, 8.0f, 0.0f);


            velocityVariationMin = new Vector3(2.0f, 5.0f, 2.0f);
            velocityVariationMax = new Vector3(4.0f, 6.0f, 4.0f);
            velocityVariation = new Vector3(7.0f, 3.0f, 7.0f);

            acceleration = new Vector3(0.0f, -7.0f, 0.0f);

            size = 50.0f;
            sizeVariation = 49.0f;
        }

        public void UpdateForLavaFraction(float lavaFraction)
        {
            // Remaps the fraction so values below 1/3 give 0 and 1 gives 1; for example, 0.6
            // becomes 0.6*1.5-0.5 = 0.4. There is no upper clamp, but FillVertexBuffer only passes
            // values below 1.
            lavaFraction = Math.Max(0.0f, lavaFraction * 1.5f - 0.5f);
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
            // Uses the same remap as UpdateForLavaFraction, clamped to 1; for example, 0.8 gives
            // 0.7, which is 210 of 300 particles.
            float fraction = Math.Max(0.0f, lavaFraction * 1.5f - 0.5f);
            if (fraction > 1.0f)
                fraction = 1.0f;
            numParticles = (int)(maxNumParticles * fraction);
        }

        /// <summary>
        /// With dist forced to zero, d equals vel squared, so for a positive vel the result is
        /// -2*vel/acc: the time to rise and fall back to the launch height. For example, InitLevel
        /// at the lowest fraction gives vel 400+50 = 450 and acc -80, so the lifetime is 900/80 =
        /// 11.25. The value 4 is the fallback when d is not positive.
        /// </summary>
        public float CalcLifetime()
        {
            float acc = acceleration.Y;
            float dist = initialPos.Y - posVariation.Y;
            dist = 0f;
            float vel = initialVelocity.Y + velocityVariation.Y;

            float lifeTime = 4.0f;

            float d = vel * vel - acc * dist;
            if (d > 0.0f)    
                lifeTime = (-vel - FMath.Sqrt(vel * vel - acc * dist)) / acc;
            return lifeTime;
        }

        /// <summary>
        /// Keeps an existing undisposed buffer, so repeated calls are harmless. If allocation
        /// fails, a message box is shown and vertexBuffer stays as it was. The buffer lives in
        /// Pool.Default and holds maxNumParticles points.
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
        /// Writes all maxNumParticles vertices in batches; each batch shares one lifetime and one
        /// creation time, so its particles appear together. Leaves the working fields at the last
        /// batch's blended values.
        /// </summary>
        public void FillVertexBuffer(Random rand, bool isEruption)
        {
            UserVertexFormats.ParticleVertex[] verts = (UserVertexFormats.ParticleVertex[])
                vertexBuffer.Lock(0, LockFlags.None);

            int particle = 0;
            while (particle < maxNumParticles)
            {
                // Batch size is rand.Next(15 + 30), so 0 to 44 for 300 particles; 0 is raised to
                // 1, and the size is then trimmed to the remaining slots.
                int num = rand.Next(
                    (int)(maxNumParticles * 0.05f + maxNumParticles * 0.1f)
                    );
                if (num <= 0)
                    num = 1;

                num = Math.Min(num, maxNumParticles - particle);

                // The batch's start index sets its fraction, so early vertices get the Min
                // settings and later ones approach Max, which pairs with drawing only a prefix of
                // the buffer.
                UpdateForLavaFraction((float)particle / maxNumParticles);

                float lifeTime;
                if (isEruption)
					lifeTime = 2.5f;
				else
					lifeTime = CalcLifetime();

                // A random offset within one lifetime staggers the batches so they do not all
                // start at once.
                float creationTime = (float)rand.NextDouble() * lifeTime;

                for (int i = 0; i < num; ++i)
                {
                    // Each component of the position and velocity spread is scaled by an
                    // independent value in [-1, 1), and size varies by up to plus or minus
                    // sizeVariation.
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
        /// Does nothing when numParticles is zero; otherwise it draws that many points from the
        /// start of the buffer in every effect pass.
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
        /// The CPU never moves the vertices after filling them, so these constants, especially
        /// accel and timeSecs, are the effect's only per-frame input for animating the particles.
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
