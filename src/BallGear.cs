/*
 * Holds, per ball type, a table of up to three gears, each a piecewise-linear curve of performance
 * against rpm, plus each gear's top rpm and shift thresholds. InitData must run first, because it
 * allocates every array the other methods read. It fills in default curves and then lets the ball
 * type overwrite some of them. PerformanceFactor interpolates a gear's curve at a given rpm.
 * MaxAngularSpeed turns a gear's maxRPM into an angular speed.
 */
using Microsoft.DirectX;
using Microsoft.DirectX.Direct3D;
using System.Windows.Forms;
using D = Microsoft.DirectX;

namespace RollinCoaster
{
  public class BallGear
  {
    public static float[] perfPeak;
    public static float[] perfPeakRPM;
    /// <summary>
    /// Indexed [gear, point]; each point stores rpm in X and performance in Y, with X increasing
    /// along a gear's row.
    /// </summary>
    public static Vector2[,] gearData;
    public static float[] maxRPM;
    /// <summary>
    /// Shift thresholds per gear. Gear 0 always gets -1 as its down value, and every top value of
    /// 100 is above every maxRPM set here.
    /// </summary>
    public static float[] gearDownRPM;
    public static float[] gearUpRPM;

    public static void InitData(int ballType)
    {
      // InitData writes up to point index 4, so GameSetup.maxNumGearDataPoints must be at least 5.
      gearData = new Vector2[3, GameSetup.maxNumGearDataPoints];
      maxRPM = new float[3];
      gearDownRPM = new float[3];
      gearUpRPM = new float[3];

      // Unused points become (100, 0), so past a gear's last real point the curve stays at 0
      // performance until rpm 100.
      for (int i = 0; i < 3; i++)
        for (int j = 0; j < GameSetup.maxNumGearDataPoints; j++)
          gearData[i, j] = new Vector2(100f, 0f);



      gearData[0, 0] = new Vector2(0, 1f);
      gearData[0, 1] = new Vector2(10f, 0f);
      maxRPM[0] = 10f;
      gearDownRPM[0] = -1f;
      gearUpRPM[0] = 8f;

      gearData[1, 0] = new Vector2(0, 0.1f);
      gearData[1, 1] = new Vector2(10f, 0.7f);
      gearData[1, 2] = new Vector2(20f, 0f);
      maxRPM[1] = 20f;
      gearDownRPM[1] = 6f;
      gearUpRPM[1] = 18f;

      gearData[2, 0] = new Vector2(0, 0f);
      gearData[2, 1] = new Vector2(10f, 0.1f);
      gearData[2, 2] = new Vector2(20f, 0.4f);
      gearData[2, 3] = new Vector2(25f, 0.1f);
      gearData[2, 4] = new Vector2(30f, 0f);

      maxRPM[2] = 30f;
      gearDownRPM[2] = 15f;
      gearUpRPM[2] = 100f;

      // Each case writes only the listed points and thresholds; a ballType outside 0 to 3 keeps
      // the defaults above.
      switch (ballType)
      { 
        case 0:
          gearData[0, 0] = new Vector2(0, 3f);
          gearData[0, 1] = new Vector2(4f, 3f);
          gearData[0, 2] = new Vector2(7f, 1f);
          gearData[0, 3] = new Vector2(12f, 0f);
          maxRPM[0] = 12f;
          gearDownRPM[0] = -1f;
          gearUpRPM[0] = 100f;
          break;
        case 1:
          gearData[0, 0] = new Vector2(0, 3f);
          gearData[0, 1] = new Vector2(4f, 2.5f);
          gearData[0, 2] = new Vector2(7f, 0.9f);
          gearData[0, 3] = new Vector2(12f, 0.4f);
          gearData[0, 4] = new Vector2(22f, 0f);
          maxRPM[0] = 22f;
          gearDownRPM[0] = -1f;
          gearUpRPM[0] = 100f;
          break;
        case 2:
          gearData[0, 0] = new Vector2(0, 3f);
          gearData[0, 1] = new Vector2(4f, 3f);
          gearData[0, 2] = new Vector2(7f, 1f);
          gearData[0, 3] = new Vector2(12f, 0f);
          maxRPM[0] = 12f;
          gearDownRPM[0] = -1f;
          gearUpRPM[0] = 10f;
          gearData[1, 0] = new Vector2(0, 0f);
          gearData[1, 1] = new Vector2(10f, 0.8f);
          gearData[1, 2] = new Vector2(24f, 0f);
          maxRPM[1] = 24f;
          gearDownRPM[1] = 8f;
          gearUpRPM[1] = 100f;
          break;
        case 3:
          gearData[0, 0] = new Vector2(0, 1f);
          gearData[0, 1] = new Vector2(10f, 1f);
          gearData[0, 2] = new Vector2(10.5f, 0f);
          maxRPM[0] = 10.5f;
          gearDownRPM[0] = -1f;
          gearUpRPM[0] = 10f;

          gearData[1, 0] = new Vector2(0, 0f);
          gearData[1, 1] = new Vector2(9f, 0f);
          gearData[1, 2] = new Vector2(10f, 1f);
          gearData[1, 3] = new Vector2(20f, 1f);
          gearData[1, 4] = new Vector2(20.5f, 0f);

          maxRPM[1] = 20.5f;
          gearDownRPM[1] = 10f;
          gearUpRPM[1] = 20f;

          gearData[2, 0] = new Vector2(0, 0f);
          gearData[2, 1] = new Vector2(19f, 0f);
          gearData[2, 2] = new Vector2(20f, 1f);
          gearData[2, 3] = new Vector2(50f, 1f);
          gearData[2, 4] = new Vector2(50.5f, 0f);

          maxRPM[2] = 50.5f;
          gearDownRPM[2] = 20f;
          gearUpRPM[2] = 100f;

          break;
        default: break;
      } // switch
    } // InitData


    // rpm is in minutes
    // angular speed is in rad/sec
    public static float MaxAngularSpeed(int gear)
    {
      // Example: with the default maxRPM[0] of 10, the result is PI * 10 / 0.3, about 104.7.
      float rpm = maxRPM[gear];

      // this is the conversion I came up with
      float angularSpeed = FMath.PI * rpm / 0.3f;

      return angularSpeed;
    } // MaxAngularSpeed


    // all in one conversion, piecewise function, and function evaluation
    public static float PerformanceFactor(int gear, float rpm)
    {
      // Walks forward until point i+1 is at or beyond rpm, so rpm lies in the segment from point i
      // to point i+1.
      int i = 0;
      while (i < GameSetup.maxNumGearDataPoints - 1 && rpm > gearData[gear, i + 1].X) i++;

      // Slope of that segment; two neighbouring points with the same X would divide by zero.
      float slope = (gearData[gear, i + 1].Y - gearData[gear, i].Y) /
          (gearData[gear, i + 1].X - gearData[gear, i].X);

      // Example, default gear 1 at rpm 15: i becomes 1, slope is (0 - 0.7) / (20 - 10) = -0.07,
      // and performance is 0.7 - 0.07 * 5 = 0.35.
      float performance = gearData[gear, i].Y + slope * (rpm - gearData[gear, i].X);

      return performance;
    } // PerformanceFactor
  } // BallGear
}
