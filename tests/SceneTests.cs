/*
 * Checks pieces of the scene directly, without running the game: the sky light at night, the
 * landing time of the volcano's stones, and a ground map built from a generated image. The
 * constructor sets the executable path first, because the ground map test builds its heightmap
 * folder from it. That test writes its own image file and deletes it afterwards, whether or not
 * its assertions pass.
 */
using System;
using System.Drawing;
using System.IO;
using System.Windows.Forms;
using RollinCoaster;
using Xunit;

// The scene around the track: the light of the sky, the volcano's stones and the ground map.
public class SceneTests
{
    public SceneTests()
    {
        GameSetup.executablePath = Application.StartupPath;
    }

    [Fact]
    public void NightHazeStaysAColourAndStonesLandWhereTheirHeightReachesZero()
    {
        LightProperties light = new LightProperties();
        // Minus ten degrees is turned into radians by multiplying by π/180.
        light.SetLightProperties(-10 * FMath.PI / 180, 0);     // ten degrees below the horizon
        Assert.InRange(light.hazeColor.Red, 0, 1);
        Assert.InRange(light.hazeColor.Blue, 0, 1);

        // The Random is seeded, so every run builds the same stones.
        StonesParticles stones = new StonesParticles(new Random(1));
        float t = stones.CalcLifetime();
        // The lowest start height and the strongest upward speed are combined, and the height y0 +
        // v·t + a·t²/2 must be zero to two decimals at the lifetime returned.
        float y0 = stones.initialPos.Y - stones.posVariation.Y, v = stones.initialVelocity.Y + stones.velocityVariation.Y;
        Assert.Equal(0, y0 + v * t + stones.acceleration.Y * t * t / 2, 2);
    }

    [Fact]
    public void GroundMapKeepsItsBorderWhenSmoothedAndReadsAWorldImageOfAnotherSize()
    {
        string folder = Path.Combine(GameSetup.executablePath, GameSetup.texturePath, "heightmaps");
        string image = Path.Combine(folder, "grey64.png");
        // A 64 by 64 image is filled with grey at 100 in every channel and saved where the ground
        // map looks for heightmaps.
        using (Bitmap bitmap = new Bitmap(64, 64))
        {
            using (Graphics g = Graphics.FromImage(bitmap)) g.Clear(Color.FromArgb(100, 100, 100));
            bitmap.Save(image);
        }
        try
        {
            GroundMap ground = new GroundMap(1000, 1000, 1, 100, "grey64.png");
            // The corner height is sampled before smoothing, and three smoothing passes must leave
            // it unchanged.
            float edge = ground.Heightmap(0, 0);
            ground.SmoothMap(3);
            Assert.Equal(edge, ground.Heightmap(0, 0));

            ground.AddWorldMap(250, 250, "grey64.png", false);     // 64 pixels wide, not 256, and near its edge
            // Grey 100 gives 100·100/255 ≈ 39.2, to one decimal, even though the map is read at a
            // size of 250 from an image only 64 pixels wide.
            Assert.Equal(100 * 100 / 255f, ground.Heightmap(0, 0), 1);
        }
        finally
        {
            // The image is deleted even when an assertion fails, so it cannot be left behind in
            // the heightmaps folder.
            File.Delete(image);
        }
    }
}
