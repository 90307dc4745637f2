/*
 * Writes each kind of game data file through the game's own writer and reads it back through its
 * reader, then compares field by field. Level and coaster files are found under the coaster folder
 * of the test's startup directory, which the constructor hands to GameSetup before every test. The
 * model test builds its source text in memory, and most other files go to temporary paths that are
 * deleted afterwards. The setup test changes static settings and key maps shared by the whole
 * game, so it puts some of them back when it ends.
 */
using System.IO;
using System.Windows.Forms;
using Microsoft.DirectX;
using Microsoft.DirectX.DirectInput;
using RollinCoaster;
using Xunit;

// The game's data files, each written by the game's own writer and read back by its reader.
public class DataFileTests
{
    /// <summary>
    /// The level round-trip test deletes its file from this folder after loading it back.
    /// </summary>
    static string CoasterFolder => Path.Combine(Application.StartupPath, GameSetup.coasterPath);

    /// <summary>
    /// xUnit builds a new instance for each test, so every test starts with
    /// GameSetup.executablePath set to the startup folder.
    /// </summary>
    public DataFileTests()
    {
        GameSetup.executablePath = Application.StartupPath;
    }

    [Fact]
    public void LevelListRoundTripKeepsTheLevelsAndTheirLinks()
    {
        Level[] shipped = Level.LoadLevelsFromFile("leveldata_visland.lvl");
        // One level gets no sound list and another gets two names, so the round trip is checked on
        // both the null case and a filled list.
        shipped[1].soundFilenames = null;
        shipped[2].soundFilenames = new[] { "a.wav", "b.wav" };
        Level.SaveLevelsToFile(shipped, "roundtrip.lvl", true);
        Level[] levels = Level.LoadLevelsFromFile("roundtrip.lvl");
        File.Delete(Path.Combine(CoasterFolder, "roundtrip.lvl"));

        Assert.Equal(shipped.Length, levels.Length);
        for (int i = 0; i < levels.Length; i++)
        {
            Assert.Equal(shipped[i].name, levels[i].name);
            Assert.Equal(shipped[i].indexNum, levels[i].indexNum);
            Assert.Equal(shipped[i].worldPos, levels[i].worldPos);
            Assert.Equal(shipped[i].goldNeeded, levels[i].goldNeeded);
            Assert.Equal(shipped[i].helpTexts, levels[i].helpTexts);
            Assert.Equal(shipped[i].timeHour, levels[i].timeHour);
        }
        Assert.Null(levels[1].soundFilenames);
        Assert.Equal(new[] { "a.wav", "b.wav" }, levels[2].soundFilenames);
        // Links come back as references to the newly loaded levels rather than copies: level 0
        // leads to the same object that lists level 0 as where it comes from.
        Assert.Same(levels[1], levels[0].leadsToLevels[0]);
        Assert.Same(levels[0], levels[1].comesFromLevels[0]);
    }

    [Fact]
    public void CoasterRoundTripKeepsSegmentsMaterialsAndRailings()
    {
        Coaster shipped = new Coaster();
        Assert.True(shipped.LoadFromFile(Path.Combine(CoasterFolder, "laguna1.coaster")));
        string path = Path.GetTempFileName();
        shipped.SaveToFile(path);
        Coaster coaster = new Coaster();
        Assert.True(coaster.LoadFromFile(path));
        File.Delete(path);

        Assert.Equal(shipped.nSegments, coaster.nSegments);
        for (int i = 0; i < coaster.nSegments; i++)
        {
            Assert.Equal(shipped.segments[i].pos, coaster.segments[i].pos);
            Assert.Equal(shipped.segments[i].x, coaster.segments[i].x);
            // The ice material is sampled only through its SpecularSharpness.
            Assert.Equal(shipped.segments[i].materialIce.SpecularSharpness, coaster.segments[i].materialIce.SpecularSharpness);
        }
        // Only whether each side's railing exists is compared, with columns 0 and 1 as the two
        // sides of a segment's row.
        for (int i = 0; i < coaster.railingsT.GetLength(0); i++)
        {
            Assert.Equal(shipped.railingsT[i, 0] != null, coaster.railingsT[i, 0] != null);
            Assert.Equal(shipped.railingsT[i, 1] != null, coaster.railingsT[i, 1] != null);
        }
        coaster.Dispose();          // every railing row, whatever the count stored in the file
    }

    [Fact]
    public void EveryLevelsTrackKeepsItsPartsThatAreNotNeighboursApart()
    {
        // The clearance added between parts is one ball diameter, twice the rolling radius.
        float ball = 2 * new PlayerBall().rollinProp.radius;
        foreach (Level level in Level.LoadLevelsFromFile("leveldata_visland.lvl"))
        {
            Coaster coaster = new Coaster();
            Assert.True(coaster.LoadFromFile(Path.Combine(CoasterFolder, level.coasterFilename)));
            int n = coaster.nSegments - 1;      // the last point only ends the track
            // The track counts as a closed ring when its first and last points lie less than 1
            // unit apart.
            bool isRing = (coaster.segments[0].pos - coaster.segments[n].pos).Length() < 1;
            // Starting j at i + 4 leaves the three nearest segments on each side unchecked, since
            // they join and may touch.
            for (int i = 0; i < n; i++)
                for (int j = i + 4; j < n; j++)
                {
                    // For example, with n = 20, i = 1 and j = 18 are 1 + 20 - 18 = 3 steps apart
                    // around the ring, so that pair is skipped.
                    if (isRing && i + n - j < 4) continue;  // neighbours across the seam of a ring
                    // A pair must stay at least the larger of the two segments' B values plus a
                    // ball apart, measured as the closest distance over every pair of their
                    // vertices.
                    float allowed = System.Math.Max(coaster.segments[i].B, coaster.segments[j].B) + ball, closest = float.MaxValue;
                    foreach (Vector3 a in coaster.segments[i].vertPos)
                        foreach (Vector3 b in coaster.segments[j].vertPos)
                            closest = System.Math.Min(closest, (a - b).Length());
                    Assert.True(closest >= allowed, level.coasterFilename + ": segments " + i + " and " + j + " come " + closest + " apart");
                }
        }
    }

    [Fact]
    public void ModelFileIsReadWholeWithASlotForEachMaterial()
    {
        // A fan of 4000 vertices: more values in each section than the reader's first buffer holds.
        int n = 4000;
        var text = new System.Text.StringBuilder("// model\n\n\n\n\n\n\nfloat vertices[] = {\n");
        for (int i = 0; i < n; i++) text.Append(i + ",0,0,\n");
        text.Append("};\n\nfloat normals[] = {\n");
        for (int i = 0; i < n; i++) text.Append("0,1,0,\n");
        text.Append("};\n\nfloat texcoords[] = {\n");
        for (int i = 0; i < n; i++) text.Append("0,0,\n");
        text.Append("};\n\nint indices[] = {\n");
        // The fan makes triangles (0, i, i + 1) for i from 1 to n - 2, so n = 4000 gives 3998
        // triangles and 11994 indices.
        for (int i = 1; i < n - 1; i++) text.Append("0," + i + "," + (i + 1) + ",\n");
        text.Append("};\n\nint materials[] = {\n");
        // Each triangle gets material i % 3, so the second triangle (i = 2) gets material 2, as
        // checked below.
        for (int i = 1; i < n - 1; i++) text.Append(i % 3 + ",\n");
        text.Append("};\n");
        string path = Path.GetTempFileName();
        File.WriteAllText(path, text.ToString());
        GraphicsDataHandler model = new GraphicsDataHandler();
        model.LoadFromFile(path);
        File.Delete(path);

        Assert.Equal(n, model.vertexCount);
        Assert.Equal(new Vector3(n - 1, 0, 0), model.vPosition[n - 1]);
        Assert.Equal(3 * (n - 2), model.indicesCount);
        Assert.Equal(n - 2, model.materialIndices.Length);
        Assert.Equal(2, model.materialIndices[1]);
        Assert.Equal(3, model.material.Length);     // materials 0, 1 and 2
        Assert.Equal(3, model.texture.Length);
    }

    [Fact]
    public void ProfileRoundTripKeepsProgressAndRecords()
    {
        PlayerData player = new PlayerData();
        player.name = "roundtrip";
        player.totalGold = 7;
        player.currentLevelIndex = 1002;
        player.levelsCompleted = new[] { 1001 };
        player.levelsRecordTime = new[] { 83.5f };
        // Single entries in the unlock arrays are set so that comparing the whole arrays shows the
        // flags survive at their positions.
        player.isBallTypeUnlocked[1] = true;
        player.unLocks[99] = true;
        player.currentCoarse = "Highlands";
        string path = Path.GetTempFileName();
        Assert.True(player.SaveToFile(path));
        PlayerData read = new PlayerData(path);
        File.Delete(path);

        Assert.False(read.isError);
        Assert.Equal("roundtrip", read.name);
        Assert.Equal(7, read.totalGold);
        Assert.Equal(1002, read.currentLevelIndex);
        Assert.Equal(new[] { 1001 }, read.levelsCompleted);
        Assert.Equal(new[] { 83.5f }, read.levelsRecordTime);
        Assert.Equal(player.isBallTypeUnlocked, read.isBallTypeUnlocked);
        Assert.Equal(player.unLocks, read.unLocks);
        Assert.Equal("Highlands", read.currentCoarse);
    }

    [Fact]
    public void ProfileOfAnotherVersionIsAnError()
    {
        string path = Path.GetTempFileName();
        // A four-byte file that the reader must report through isError; the test would fail if the
        // constructor threw instead.
        File.WriteAllBytes(path, new byte[] { 0xE9, 0x03, 0, 0 });
        Assert.True(new PlayerData(path).isError);
        File.Delete(path);
    }

    [Fact]
    public void SetupRoundTripKeepsSettingsAndControlMaps()
    {
        // The joystick's button map is never set, so the loaded one is expected to stay null.
        JoystickHandler joystick = new JoystickHandler();
        MouseKeyboardHandler mouse = new MouseKeyboardHandler();
        mouse.buttonActionMap = new[] { MouseKeyboardHandler.Action.Accelerate, MouseKeyboardHandler.Action.Jump };
        KeyboardHandler.DefaultKeySetup();
        KeyboardHandler.keys[(int)KeyboardHandler.Keys.Jump] = Key.J;
        GameSetup.isMusic = false;
        GameSetup.isUseRealisticPhysics = true;
        GameSetup.mouseSensitivityLevel = GameSetup.Grade.Max;
        string path = Path.GetTempFileName();
        // GetTempFileName creates the file, so it is removed first and SaveSetup starts with no
        // file at that path.
        File.Delete(path);
        GameSetup.SaveSetup(path, joystick, mouse);

        // The statics are changed and the key map is cleared, so the checks below can only pass
        // with values that LoadSetup read back.
        GameSetup.isMusic = true;
        GameSetup.isUseRealisticPhysics = false;
        GameSetup.mouseSensitivityLevel = GameSetup.Grade.Min;
        KeyboardHandler.keys = null;
        MouseKeyboardHandler readMouse = new MouseKeyboardHandler();
        JoystickHandler readJoystick = new JoystickHandler();
        GameSetup.LoadSetup(path, readJoystick, readMouse);
        File.Delete(path);

        Assert.False(GameSetup.isMusic);
        Assert.True(GameSetup.isUseRealisticPhysics);
        Assert.Equal(GameSetup.Grade.Max, GameSetup.mouseSensitivityLevel);
        Assert.Equal(Key.J, KeyboardHandler.keys[(int)KeyboardHandler.Keys.Jump]);
        Assert.Equal(MouseKeyboardHandler.Action.Jump, readMouse.buttonActionMap[1]);
        Assert.Null(readJoystick.buttonActionMap);
        // These statics are shared by every test in the run, so two of them are put back to the
        // values set before the save.
        GameSetup.isMusic = true;
        GameSetup.isUseRealisticPhysics = false;
    }
}
