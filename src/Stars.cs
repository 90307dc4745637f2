/*
 * Creates a fixed set of star points on a large sphere around the viewer and draws them as point
 * sprites that fade in as the sun sinks. The constructor picks random directions and size classes
 * into arrays. CreateVertexBuffer allocates numParticles points, and FillVertexBuffer copies the
 * positions and sizes into the buffer. UpdateEffect keeps the dome centred on the camera, and
 * SetBrightness sets the fade value that UpdateEffect passes on.
 */
using System;

using Microsoft.DirectX;
using Microsoft.DirectX.Direct3D;

namespace RollinCoaster
{
    public class Stars : GenericSceneObject
    {
        public int numParticles;
        public Vector3[] position;
        public float[] yaw;
        public float[] pitch;
        public float[] magnitude;
        public float brightness;

        public Stars(Random rand, int maxNum) 
        {
            numParticles = maxNum;

            effectFilename = "starsparticletech.fx";
            textureFilename = "particles/star2.png";
            vertexType = typeof(UserVertexFormats.ParticleVertexStars);
            vertexFormat = UserVertexFormats.ParticleVertexStars.FVF;
            elements = UserVertexFormats.ParticleVertexStars.elements;

            position = new Vector3[maxNum];
            yaw = new float[maxNum];
            pitch = new float[maxNum];
            magnitude = new float[maxNum];
            brightness = 1.0f;

            float radius = 10000.0f;

            for (int i = 0; i < maxNum; ++i)
            {
                // X and Z are drawn from [-1, 1) and Y from [-0.05, 1), so after normalizing,
                // directions lie almost entirely in the upper hemisphere with a thin band just
                // below the horizon.
                position[i] = new Vector3((float)rand.NextDouble() * 2.0f - 1.0f,
                    (float)rand.NextDouble() * 1.05f - 0.05f,
                    (float)rand.NextDouble() * 2.0f - 1.0f);
                position[i].Normalize();

                // Scales each unit direction onto a sphere of radius 10000.
                position[i] = position[i] * radius;

                float randValue = (float)rand.NextDouble();
                if (randValue < 0.8f) // 80% small stars
                    magnitude[i] = 1.5f;
                else if (randValue < 0.95f) // 15% medium stars
                    magnitude[i] = 2.2f;
                else // 5% large stars
                    magnitude[i] = 3.0f;
            }
        }

        /// <summary>
        /// Returns early if a usable buffer exists. On allocation failure it shows a message and
        /// leaves vertexBuffer unchanged.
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
                vertexBuffer = new VertexBuffer(vertexType, numParticles,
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


        /// <summary>
        /// Must run after CreateVertexBuffer; it copies each precomputed position and size class
        /// into the vertex it owns by index.
        /// </summary>
        public void FillVertexBuffer()
        {
            UserVertexFormats.ParticleVertexStars[] verts = (UserVertexFormats.ParticleVertexStars[])
                vertexBuffer.Lock(0, LockFlags.None);

            for (int i = 0; i < numParticles; ++i)
            {
                verts[i].position = position[i];
                verts[i].size = magnitude[i];
            }


            vertexBuffer.Unlock();
        }

        public void DrawPrimitives(Device device, Counter counter)      
        {
            throw new Exception("Use DrawPartivles instead");

        }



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

        public override void UpdateEffect(Camera camera, LightProperties light,
            Counter counter)
        {
            // Translating by the camera position before viewProj moves the star sphere with the
            // viewer, so stars keep their screen direction as the camera travels.
            effect.SetValue("viewProj", Matrix.Translation(camera.pos) * camera.viewProj);
            effect.SetValue("tex0", texture);

            effect.SetValue("brightness", brightness);
        }

        public void SetBrightness(float sunPitch)
        {
            // Converts the sun pitch from radians to degrees and maps it to clamp(-degrees/30, 0,
            // 1). A sun at -15° gives 0.5, at 0° or above gives 0, and at -30° or below gives full
            // brightness.
            brightness = Math.Min(1.0f, Math.Max(0.0f, 1.0f - ((180.0f * sunPitch / FMath.PI + 30.0f) / 30.0f)));
        }
    }
}
