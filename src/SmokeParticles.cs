/*
 * Emits smoke as a point list whose vertices store only each particle's starting state, lifetime
 * and creation time. One of three presets (InitMenu, InitLevel, InitLevelEruption) sets min/max
 * ranges. FillVertexBuffer then writes every one of maxNumParticles vertices, giving vertex e the
 * settings blended at fraction e / maxNumParticles. UpdateNumParticles picks how many of the
 * leading vertices DrawParticles draws, so raising the lava fraction shows more particles.
 * UpdateEffect passes the time and acceleration to the effect. CreateVertexBuffer must run before
 * FillVertexBuffer, and the effect must be loaded before drawing.
 */
using System;
using Microsoft.DirectX;
using Microsoft.DirectX.Direct3D;
using System.Windows.Forms;
using DSound = Microsoft.DirectX.DirectSound;
using D = Microsoft.DirectX;

namespace RollinCoaster
{
  public class SmokeParticles : GenericSceneObject
  {
    /// <summary>
    /// Count drawn from the start of the buffer; UpdateNumParticles keeps it at or below
    /// maxNumParticles for fractions up to 1.
    /// </summary>
    public int numParticles;
    public int maxNumParticles;

    /// <summary>
    /// Current emission values, overwritten by UpdateForLavaFraction from the min/max ranges below.
    /// </summary>
    public Vector3 initialVelocity;
    public Vector3 initialPos;
    public Vector3 velocityVariation;
    public Vector3 posVariation;

    public Vector3 initialVelocityMin;
    public Vector3 initialVelocityMax;
    /// <summary>
    /// Bounds for initialPos.Y; the blend replaces whatever Y a preset wrote into initialPos.
    /// </summary>
    public float initialHeightMin;
    public float initialHeightMax;
    public Vector3 velocityVariationMin;
    public Vector3 velocityVariationMax;
    public Vector3 posVariationMin;
    public Vector3 posVariationMax;

    // constant acceleration
    public Vector3 acceleration;

    /// <summary>
    /// Every particle gets size plus a random amount within sizeVariation either way.
    /// </summary>
    public float size;
    public float sizeVariation;


    /// <summary>
    /// SmokeParticles
    /// </summary>
    public SmokeParticles(Random rand)
    {
      maxNumParticles = 200;
      numParticles = 40;

      effectFilename = "smokeparticletech.fx";
      textureFilename = "particles/smokeparticle.png";

      vertexType = typeof(UserVertexFormats.ParticleVertex);
      vertexFormat = UserVertexFormats.ParticleVertex.FVF;
      elements = UserVertexFormats.ParticleVertex.elements;

      // The menu preset runs here, so every field holds a value before any level preset is
      // applied.
      InitMenu();
    }

    public void InitLevel(Level level)
    {
      Vector3 pos;

      pos = level.Map2Level(new Vector3(128f, 0f, 128f));

      initialHeightMin = 0.5f * GameSetup.GetWorldHeight(level.worldXSize);
      initialHeightMax = 0.7f * GameSetup.GetWorldHeight(level.worldXSize);
      // This Y lasts only until UpdateForLavaFraction sets it between initialHeightMin and
      // initialHeightMax.
      initialPos = new Vector3(pos.X, 0.9f * GameSetup.GetWorldHeight(level.worldXSize), pos.Z);

      Vector3 map2Level;
      // Level-space size of 4 map units; the sideways spread ranges from a fifth of it up to all
      // of it.
      map2Level = level.Map2Level(new Vector3(4f, 0, 4f)) - level.Map2Level(new Vector3(0f, 0, 0));

      posVariationMin = new Vector3(map2Level.X / 5, 0f, map2Level.Z / 5);
      posVariationMax = new Vector3(map2Level.X, 0f, map2Level.Z);
      posVariation = new Vector3(0f, 0f, 0f);

      // Min and max are equal, so the lava fraction does not change the upward speed in this
      // preset.
      initialVelocityMin = new Vector3(0, 300, 0);
      initialVelocityMax = new Vector3(0, 300, 0);
      initialVelocity = new Vector3();

      velocityVariationMin = new Vector3(50, 100, 50);
      velocityVariationMax = new Vector3(50, 100, 50);
      velocityVariation = new Vector3();

      acceleration = new Vector3(0, -10, 0);

      size = 3000f;
      sizeVariation = 0f;
    } // InitLevel()



    public void InitLevelEruption(Level level)
    {
      Vector3 pos;

      pos = level.Map2Level(new Vector3(128f, 0f, 128f));

      initialHeightMin = 0.5f * GameSetup.GetWorldHeight(level.worldXSize);
      initialHeightMax = 0.7f * GameSetup.GetWorldHeight(level.worldXSize);
      initialPos = new Vector3(pos.X, -GameSetup.GetWorldHeight(level.worldXSize) * 2.5f, pos.Z);

      Vector3 map2Level;
      map2Level = level.Map2Level(new Vector3(4f, 0, 4f)) - level.Map2Level(new Vector3(0f, 0, 0));

      posVariationMin = new Vector3(map2Level.X / 5, 0f, map2Level.Z / 5);
      posVariationMax = new Vector3(map2Level.X, 0f, map2Level.Z);
      posVariation = new Vector3(0f, 0f, 0f);

      // Same ranges as InitLevel except a faster upward speed (700), a larger size and a start far
      // below ground.
      initialVelocityMin = new Vector3(0, 700, 0);
      initialVelocityMax = new Vector3(0, 700, 0);
      initialVelocity = new Vector3();

      velocityVariationMin = new Vector3(50, 100, 50);
      velocityVariationMax = new Vector3(50, 100, 50);
      velocityVariation = new Vector3();

      acceleration = new Vector3(0, -10, 0);

      size = 5000f;
      sizeVariation = 0f;
    } // InitLevelEruption


    public void InitMenu()
    {
      initialHeightMin = 0.2f * GameSetup.worldMapHeight;
      initialHeightMax = 0.3f * GameSetup.worldMapHeight;
      // Menu values are in map units rather than level units, so no conversion through Map2Level
      // is needed.
      initialPos = new Vector3(128f, GameSetup.worldMapHeight, 128f);
      posVariationMin = new Vector3(0, 0, 0);
      posVariationMax = new Vector3(5.5f, 0, 5.5f);
      // Current values are set directly here as well, so the menu preset works before any blend.
      posVariation = new Vector3(4f, 0f, 4f);

      initialVelocityMin = new Vector3(0, 10, 0);
      initialVelocityMax = new Vector3(0, 22, 0);
      initialVelocity = new Vector3(0, 8, 0);

      velocityVariationMin = new Vector3(1, 3, 1);
      velocityVariationMax = new Vector3(3, 8, 3);
      velocityVariation = new Vector3(7, 3, 7);

      acceleration = new Vector3(0, -0.8f, 0);

      size = 200f;
      sizeVariation = 2f;
    } // InitMenu()


    public void UpdateForLavaFraction(float lavaFraction)
    {
      // Linear blend from min at 0 to max at 1. Menu example at 0.5: velocity Y = 0.5 * 22 + 0.5 *
      // 10 = 16, and height = 0.25 * worldMapHeight.
      initialVelocity = lavaFraction * initialVelocityMax + (1f - lavaFraction) * initialVelocityMin;
      initialPos.Y = lavaFraction * initialHeightMax + (1f - lavaFraction) * initialHeightMin;
      velocityVariation = lavaFraction * velocityVariationMax + (1f - lavaFraction) * velocityVariationMin;

      posVariation = lavaFraction * posVariationMax + (1f - lavaFraction) * posVariationMin;
    } // UpdateForLavaFraction


    public void UpdateNumParticles(float lavaFraction, bool isLevelMode)
    {
      float fraction;
      fraction = lavaFraction;

      // Example: 200 particles at fraction 0.3 gives 60, which are exactly the vertices filled
      // with a fraction below 0.3.
      if (fraction > 1f) fraction = 1f;

      numParticles = (int)(maxNumParticles * fraction);

    } // UpdateNumParticles


    // a lifetime that all particles will survive, assuming they are newly created
    public float CalcLifetime()
    {
      float a, x0, v0;
      float lifetime;

      a = acceleration.Y;
      x0 = (initialPos.Y - posVariation.Y);
      v0 = (initialVelocity.Y + velocityVariation.Y);

      // Every particle gets this fixed 8-second lifetime.
      lifetime = 8f;

      return lifetime;
    } // CalcLifetime()


    public void CreateVertexBuffer(Device device)
    {
      // A live buffer is kept as it is; a disposed one is created again.
      if (vertexBuffer != null)
        if (!vertexBuffer.Disposed)
          return;

      if (vertexDeclaration == null)
      {
        vertexDeclaration = new VertexDeclaration(device, elements);
      }

      try
      {
        // This will create a vertex buffer to hold our textured vertex type
        vertexBuffer = new VertexBuffer(vertexType, maxNumParticles, device,
            Usage.WriteOnly | Usage.Dynamic | Usage.Points,
            vertexFormat, Pool.Default);
        CommonTasks.AddVB(vertexBuffer);
      } // try
      catch (Exception e)
      {
        MessageBox.Show("Unable to allocate vertex buffer. \nException: " + e.Message);
      } // catch
    } // CreateVertexBuffer()


    public Vector3 RandomVector11(Random rand)
    {
      Vector3 v;

      // Each component is uniform in [-1, 1).
      v = new Vector3(
              (float)rand.NextDouble() * 2f - 1f,
              (float)rand.NextDouble() * 2f - 1f,
              (float)rand.NextDouble() * 2f - 1f);

      return v;
    } // RandomVector11


    public Vector3 RandomVector01(Random rand)
    {
      Vector3 v;

      v = new Vector3(
              (float)rand.NextDouble(),
              (float)rand.NextDouble(),
              (float)rand.NextDouble());

      return v;
    } // RandomVector01


    public void FillVertexBuffer(Random rand)
    {
      UserVertexFormats.ParticleVertex[] particles;
      particles = (UserVertexFormats.ParticleVertex[])vertexBuffer.Lock(0, LockFlags.None);

      // e moves forward only inside the inner loop; with n = 1, each outer pass fills one vertex.
      for (int e = 0; e < maxNumParticles; )
      {
        int n = 1;
        // Example: with 200 particles, vertex 100 uses the settings blended at 0.5.
        float frac = (float)e / maxNumParticles;
        UpdateForLavaFraction(frac);
        float lifetime = CalcLifetime();
        // A random creation time within the lifetime staggers the particles, so they don't all
        // start together.
        float creationTime = lifetime * ((float)rand.NextDouble());

        for (int i = 0; i < n; i++)
        {
          // The start position and velocity each get a random offset in [-1, 1) scaled by the
          // matching variation.
          particles[e].initialPositionLocal = initialPos +
              FMath.MulPiece(posVariation, RandomVector11(rand));
          particles[e].initialVelocity = initialVelocity +
              FMath.MulPiece(velocityVariation, RandomVector11(rand));
          particles[e].particleSize = size + sizeVariation *
              ((float)rand.NextDouble() * 2f - 1f);
          particles[e].lifeTime = lifetime;
          particles[e].creationTime = creationTime;

          e++;

        } // for 1

      } // for e

      vertexBuffer.Unlock();

    } // FillVertexBuffer()


    public void DrawPrimitives(Device device, Counter counter)
    {
      // Throws always; DrawParticles draws this object.
      throw (new Exception("Use DrawPartivles instead"));
    } // DrawPrimitives


    /// <summary>
    /// DrawParticles
    /// </summary>
    /// <param name="device"></param>
    public void DrawParticles(Device device)
    {
      // With zero particles, nothing is set up or drawn.
      if (numParticles == 0) return;

      device.VertexDeclaration = vertexDeclaration;
      int passes = effect.Begin(0);
      for (int iPass = 0; iPass < passes; iPass++)
      {
        effect.BeginPass(iPass);
        device.SetStreamSource(0, vertexBuffer, 0);
        // Draws the first numParticles vertices, which FillVertexBuffer built from the lowest lava
        // fractions.
        device.DrawPrimitives(PrimitiveType.PointList, 0, numParticles);
        effect.EndPass();
      } // iPass
      effect.End();
    } // DrawParticles()


    /// <summary>
    /// UpdateEffect
    /// </summary>
    public override void UpdateEffect(Camera camera, LightProperties light, Counter counter)
    {
      
      effect.SetValue("viewProj", camera.viewProj);
      effect.SetValue("tex0", texture);
      effect.SetValue("eyePos", FMath.Vector3To4Pos(camera.pos));
      effect.SetValue("accel",  FMath.Vector3To4Pos( acceleration ));

      // Current time in seconds, alongside the acceleration set above; the vertices only carry
      // their creation time and lifetime.
      effect.SetValue("timeSecs", counter.timeSecs);
      effect.SetValue("viewportHeight", GameSetup.windowSizeY);

      effect.SetValue("fogColor", light.fogColor);
      effect.SetValue("fogStart", light.fogStart);
      effect.SetValue("fogRange", light.fogRange);

    } // UpdateEffect() for common non-lighting effects
  } // SmokeParticles()

}
