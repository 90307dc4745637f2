/*
 * Keeps the CPU-side state of a point-sprite spark system in fixed-size parallel arrays indexed by
 * slot: start position, velocity, size, birth time, lifetime, color and an alive flag. Particles
 * are never moved on the CPU; their start state goes into the vertices, and UpdateEffect hands the
 * effect the acceleration and the current counter time. CheckIsAlive retires slots whose lifetime
 * has passed, and AddSpark writes new sparks into free slots. FillVertexBuffer packs the live
 * slots into the dynamic buffer made by CreateVertexBuffer and recounts numParticles.
 * DrawParticles then draws that many points. The helpers add random variation to size, lifetime
 * and velocity and can produce runs of sparks sharing one direction and color.
 */
using System;
using System.Windows.Forms;
using System.Drawing;
using System.Drawing.Imaging;
using Microsoft.DirectX;
using Microsoft.DirectX.Direct3D;

namespace RollinCoaster
{
    /// <summary>
    /// Particle system for the Sparks effect that can be used for both
    /// sparks from against the sky at impact of cart against the track
    /// and for sparks from the wheels grinding against the track.
    /// </summary>
    public class Sparks : GenericSceneObject
    {
        /// <summary>
        /// Live count: recounted by CheckIsAlive and FillVertexBuffer, incremented by AddSpark, and
        /// used by DrawParticles as the number of points to draw.
        /// </summary>
        public int numParticles;
        // Max number of particles allowed per frame in the entire scene?
        public int maxNumParticles;

        // Index into particles arrays to store particle that was de-activated. New particles are
        // added starting at this index
        public int particlePointer;

        // The acceleration of the particles.
        public Vector3 acceleration;

        // Starting size of particle
        public float size0;
        // Variation in size
        public float sizeVariation;

        // The lifetime of each particle.
        public float lifetime0;
        // Variation in the lifetime
        public float lifetimeVariation;

        // Color of spark.
        public ColorValue railingSparkColor;

        // An array that stores if the particle is alive or dead.
        public bool[] isAlive;

        // The initial positions of the particles.
        public Vector3[] pos0;
        // The initial velocities
        public Vector3[] v0;
        // The size of the particles.
        public float[] size;
        // Time of creation of particle. Can be compared to lifeTime
        public float[] birthTime;
        // Life time of the particle.
        public float[] lifeTime;

        // Color of particle
        public ColorValue[] color;

        // Variables used for consecutive sparks that are not random.
        public int numInLine;
        /// <summary>
        /// Direction shared by the current run of sparks in CalcSparkSpeedLines, replaced whenever
        /// numInLine runs out.
        /// </summary>
        public Vector3 lineDir;
        //-------------

        public Sparks() : this(2000, .4f, .05f, 5.0f, 4.0f, new Vector3(0,2,0))
        {
        }

        /// <summary>
        /// Every array holds maxNumParticles slots, and that size never changes afterwards. The
        /// default constructor gives 2000 slots with a 0.4 s lifetime, size 5 and a slight upward
        /// acceleration of (0, 2, 0).
        /// </summary>
        public Sparks(int maxNumParticles, float lifetime0, float lifetimeVariation, 
                            float size0, float sizeVariation, Vector3 acceleration)
        {
            this.isAlive = new bool[maxNumParticles];
            for (int i = 0; i < maxNumParticles; i++)
            {
                this.isAlive[i] = false;
            }

            this.pos0 = new Vector3[maxNumParticles];
            for (int i = 0; i < maxNumParticles; i++)
            {
                this.pos0[i] = new Vector3();
            }

            this.v0 = new Vector3[maxNumParticles];
            for (int i = 0; i < maxNumParticles; i++)
            {
                this.v0[i] = new Vector3();
            }

            this.particlePointer = 0;

            this.size = new float[maxNumParticles];
            this.birthTime = new float[maxNumParticles];
            this.lifeTime = new float[maxNumParticles];

            this.color = new ColorValue[maxNumParticles];

            this.lifetime0 = lifetime0;
            this.lifetimeVariation = lifetimeVariation;
            this.size0 = size0;
            this.sizeVariation = sizeVariation;
            this.acceleration = acceleration;

            this.maxNumParticles = maxNumParticles;
            this.numParticles = 0;

            // The vertex layout is ParticleVertex2, one vertex per particle, matching the fields
            // FillVertexBuffer writes.
            effectFilename = "sparkstech.fx";
            textureFilename = "particles/dust1.dds";
            vertexType = typeof(UserVertexFormats.ParticleVertex2);
            vertexFormat = UserVertexFormats.ParticleVertex2.FVF;
            elements = UserVertexFormats.ParticleVertex2.elements;
        }

        //------------ Methods used to specify particular Sparks effects when needed. ----------------
        public void SetAsRailsparks()
        {
			// Retunes this instance for rail sparks: a smaller size, a shorter lifetime and a
			// strong downward pull of -70. The slot arrays keep their size.
			textureFilename = "particles/sparkparticle.png";
            lifetime0 = .4f;
            lifetimeVariation = .1f;
            size0 = .7f;
            sizeVariation = .1f;
            acceleration = new Vector3(0, -70, 0);
            railingSparkColor = new ColorValue(0.8f, 0.8f, 0.8f, 1.0f);
        }

        /// <summary>
        /// Maps a surface type code from -1 to 4 to a color, using one of two tables chosen by
        /// isMixing0. Any other code gives half-transparent gray.
        /// </summary>
        public static ColorValue GetSurfaceColor(int surfaceType, bool isMixing0)
        {
            ColorValue colv = new ColorValue();

            if (isMixing0)
            {
                switch( surfaceType)
                {
                    case -1:
                        colv = new ColorValue(0f, 0f, 0f, 1f);
                        break;
                    case 0:
                        colv = new ColorValue(.2f, .2f, .2f, .5f);
                        break;

                    case 1:
                        colv = new ColorValue(135, 155, 155, 80);
                        break;
                    case 2:
                        colv = new ColorValue(161, 81, 30, 200);
                        break;
                    case 3:
                        colv = new ColorValue(86, 45, 6, 200);
                        break;
                    case 4:
                        colv = new ColorValue(129, 134, 130, 255);
                        break;
                    default:
                        colv = new ColorValue(0.5f, 0.5f, 0.5f, 0.5f);
                        break;

                }
            }
            else
            {
                switch (surfaceType)
                {
                    case -1:
                        colv = new ColorValue(0f, 0f, 0f, 1f);
                        break;
                    case 0:
                        colv = new ColorValue(26, 31, 24, 230);
                        break;

                    case 1:
                        colv = new ColorValue(1f, 1f, 1f, 1f);
                        break;
                    case 2:
                        colv = new ColorValue(7, 49, 0, 255);
                        break;
                    case 3:
                        colv = new ColorValue(88, 132, 44, 255);
                        break;
                    case 4:
                        colv = new ColorValue(7, 49, 0, 255);
                        break;
                    default:
                        colv = new ColorValue(0.5f, 0.5f, 0.5f, 0.5f);
                        break;

                }
            }


            return colv;
        }
        
        //***********
		public Vector3 CalcSparkVariation(Vector3 vec, float variation, Random rand)
		{
            Vector3 nvec = new Vector3();
			float randFloat = 1 + (((float)rand.NextDouble() * 2) - 1) * variation;
			float randFloat2 = 1 + (((float)rand.NextDouble() * 2) - 1) * variation;
			float randFloat3 = 1 + (((float)rand.NextDouble() * 2) - 1) * variation;
			nvec.X = vec.X * randFloat;
			nvec.Z = vec.Z * randFloat2;
			nvec.Y = vec.Y * randFloat3;

			return nvec;
		}

		/// <summary>
		/// Each component is an independent offset in [-variation, variation).
		/// </summary>
		public Vector3 CalcSparkVariationAdd(float variation, Random rand)
		{
            float randFloat = (((float)rand.NextDouble() * 2) - 1) * variation;
            float randFloat2 = (((float)rand.NextDouble() * 2) - 1) * variation;
            float randFloat3 = (((float)rand.NextDouble() * 2) - 1) * variation;
            return new Vector3(randFloat, randFloat2, randFloat3);
		}

		/// <summary>
		/// Each call uses up one spark of the current run. When the run is exhausted, including on
		/// the first call when numInLine starts at 0, a new run of 20 to 29 sparks begins. It gets
		/// a random direction and one of three colors, chosen with about 40, 40 and 20 percent
		/// chance.
		/// </summary>
		public Vector3 CalcSparkSpeedLines(float variation, Random rand)
		{
			numInLine--;

			if( numInLine <= 0 ){

				numInLine = rand.Next(10) + 20;
				lineDir = CalcSparkVariationAdd(variation, rand);
				float colVar = (float)rand.NextDouble();
				if(colVar < .4f)
					railingSparkColor = new ColorValue(0.1f, 0.1f, 0.1f, 0.5f);
				else if(colVar < .8f)
					railingSparkColor = new ColorValue(0.8f, 0.8f, 0.2f, 0.5f);
				else
					railingSparkColor = new ColorValue(0.2f, 0.2f, 0.1f, 0.5f);
			}

			// Offsets shrink slightly along the run. With numInLine 25 the scale is 210*0.005 =
			// 1.05, and at 1 it is 0.93.
			Vector3 zeroOffsetVec = lineDir * (numInLine + 185f) * .005f;
			return zeroOffsetVec;
		}
		
        //***********
		public float CalcLifetime(Random rand)
		{
            // Varies by half the variation either way: 0.4 with 0.1 gives 0.35 to 0.45, unlike the
            // full-width variation in CalcSparkVariation.
            float particleLifetime = lifetime0 + (((float)rand.NextDouble() - .5f) * lifetimeVariation);

			return particleLifetime;
		}
		public float CalcSize(Random rand)
		{
			return size0 + (((float)rand.NextDouble() - .5f) * sizeVariation);
		}

        /// <summary>
        /// A slot counts as alive while the time since its birth does not exceed its lifetime, on
        /// the same counter.timeSecs clock AddSpark stamps.
        /// </summary>
        public void CheckIsAlive(Counter counter)
        {
            numParticles = 0;
            for (int i = 0; i < maxNumParticles; i++)
            {
                if (counter.timeSecs - birthTime[i] > lifeTime[i])
                    isAlive[i] = false;
                else
                {
                    numParticles++;
                    isAlive[i] = true;
                }
            }
        }

        /// <summary>
        /// Resets birth and lifetime too, so a later CheckIsAlive sees the slots as expired from
        /// any positive time.
        /// </summary>
        public void KillAll()
        {
            this.numParticles = 0;
            this.particlePointer = 0;
            for (int i = 0; i < maxNumParticles; i++)
            {
                isAlive[i] = false;
                birthTime[i] = 0;
                lifeTime[i] = 0;
            }
        }

        //************ Add Spark ***************
		public void AddSpark( Vector3 pos, Vector3 v, ColorValue colv, Random rand, Counter counter )
		{
			// If all array slots are used choose the first one which is so far 
            // the oldest 
			if( numParticles < maxNumParticles ){

				// Scans forward from the last written slot for a dead one, wrapping to 0. After
				// wrapping more than once it marks slot 0 dead, so the scan stops there.
				int numberTries = 0;
                while (isAlive[particlePointer] == true)
                {
					particlePointer++;
					if( particlePointer >= maxNumParticles )
                    {
						numberTries ++;
						if(numberTries > 1)
                        {
							// reset all particles died, so can reset pointer to position 0!
							new Exception("Didnt find a free particle!");
							isAlive[0] = false;
						}

						particlePointer = 0;
					}
				}
			}
            else
            {
                // When the count is at maximum, the next slot in ring order is overwritten whether
                // or not it is still alive.
                this.particlePointer++;
                if (this.particlePointer >= maxNumParticles)
                    this.particlePointer = 0;
            }

            this.numParticles++;
            this.isAlive[this.particlePointer] = true;

            this.pos0[this.particlePointer] = pos;

			this.v0[this.particlePointer] = v;
            this.size[this.particlePointer] = CalcSize(rand);
			// The birth time uses the same clock UpdateEffect passes as timeSecs, so the effect
			// can measure each particle's age.
			this.birthTime[this.particlePointer] = counter.timeSecs;
            this.lifeTime[this.particlePointer] = CalcLifetime(rand);

            this.color[this.particlePointer] = colv;

		}

        //*************** UpdateEffect ****************

        public override void UpdateEffect(Camera camera, LightProperties light, Counter counter)
        {
            // Camera position and acceleration are passed as 4-component vectors. viewportHeight
            // comes from the window height in GameSetup.
            effect.SetValue("viewProj", camera.viewProj);
            effect.SetValue("tex0", texture);
            effect.SetValue("eyePos", FMath.Vector3To4Pos(camera.pos) );
            effect.SetValue("accel", FMath.Vector3To4Pos(this.acceleration));

            effect.SetValue("timeSecs", counter.timeSecs);
            effect.SetValue("viewportHeight", GameSetup.windowSizeY);
        }
        //**************** CreateVertexBuffer ********
        public void CreateVertexBuffer(Device device)
        {
			// Returns early while an undisposed buffer exists, so calling again after the buffer
			// has been disposed recreates it. The declaration is built only once.
			if(vertexBuffer != null)
                if (vertexBuffer.Disposed == false)
                    return;

            if( this.vertexDeclaration == null)
			    this.vertexDeclaration = new VertexDeclaration(device, this.elements);

            // One vertex per slot, so the buffer can hold every particle at once. Points usage
            // matches the point-list draw.
            this.vertexBuffer = new VertexBuffer(this.vertexType, this.maxNumParticles, device, Usage.Dynamic | Usage.WriteOnly | Usage.Points, this.vertexFormat, Pool.Default);
            
			// Add this vb to a common list of all vertexBuffers
            CommonTasks.AddVB(vertexBuffer);
        }
        //**************** FillVertexBuffer ***********
        public void FillVertexBuffer()
        {
            // Lock(0, 0) locks the whole buffer; Unlock at the end must follow before drawing.
            UserVertexFormats.ParticleVertex2[] verts = (UserVertexFormats.ParticleVertex2[])this.vertexBuffer.Lock(0, 0);

            // Live slots are packed from vertex 0 with no gaps, so one draw from vertex 0 covers
            // them. This relies on isAlive as set by CheckIsAlive and AddSpark; lifetimes are not
            // rechecked here.
            this.numParticles = 0;
            for (int i = 0; i < maxNumParticles; i++)
            {
                if (!this.isAlive[i])
                    continue;
                    verts[this.numParticles].initialPositionLocal = this.pos0[i];
                    verts[this.numParticles].initialVelocity = this.v0[i];

                    verts[this.numParticles].lifeTime = this.lifeTime[i];
                    verts[this.numParticles].creationTime = this.birthTime[i];
                    verts[this.numParticles].particleSize = this.size[i];
                    // The color is packed into an ARGB integer for the vertex.
                    verts[this.numParticles].color = this.color[i].ToArgb();

                    this.numParticles++;
            }
            this.vertexCount = this.numParticles;
            this.triangleCount = this.numParticles;
            this.vertexBuffer.Unlock();
        }

        //*************** DrawParticles**********
        public void DrawParticles(Device device, Counter counter)
        {
            // With no live particles the effect is not begun and nothing is drawn.
            if (numParticles == 0)
                return;
            device.VertexDeclaration = vertexDeclaration;
            int numPasses = this.effect.Begin(0);
            for (int i = 0; i < numPasses; i++)
            {
                effect.BeginPass(i);
                device.SetStreamSource(0, vertexBuffer, 0);
                // Draws numParticles points from vertex 0 in each effect pass, and logs the count
                // once per pass.
                device.DrawPrimitives(PrimitiveType.PointList, 0, numParticles);
                counter.AddMoreStats("Number of SPARKS: " + numParticles);
                effect.EndPass();
            }
            this.effect.End();
        }

        /// <summary>
        /// Draws by forwarding to DrawParticles.
        /// </summary>
        public void DrawPrimitives(Device dev, Counter counter)
        {
            this.DrawParticles(dev, counter);
        }
    }
}
