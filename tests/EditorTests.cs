/*
 * Drives the running game through GameRun: each test deletes the profiles, writes one profile for
 * "builder", starts the game windowed and runs a script of key, mouse and frame steps. OpenEditor
 * goes from the intro through the menus into a level, waits for the start info, and then toggles
 * the editor with Right Shift and E. The checks read private game state by field name through
 * game.Field, so renaming those fields breaks these tests. File dialogs are answered with a path
 * while a key is still held, and then the script waits for the file or the coaster to change.
 */
using System.IO;
using Microsoft.DirectX.DirectInput;
using RollinCoaster;
using Xunit;

// J17: the coaster editor inside a running level.
public class EditorTests
{
    /// <summary>
    /// Right Shift is held while E is tapped, and two frames run so the toggle has been handled
    /// before the caller checks isEditorMode.
    /// </summary>
    static void ToggleEditor(GameRun game)
    {
        game.KeyDown(Key.RightShift);
        game.Tap(Key.E);
        game.KeyUp(Key.RightShift);
        game.Frames(2);
    }

    /// <summary>
    /// level and levelsCompleted go into the written profile; by default that is level 0 with
    /// nothing completed.
    /// </summary>
    static GameRun Play(System.Action<GameRun> script, int level = 0, params int[] levelsCompleted)
    {
        GameRun.DeleteProfiles();
        GameRun.WriteProfile("builder", 0, level, levelsCompleted);
        return GameRun.Play(new[] { "windowed" }, script);
    }

    static void OpenEditor(GameRun game)
    {
        game.SkipIntro();
        game.Choose(0);
        game.WaitMenu(GameMenu.MenuType.Main);
        game.Choose(0);
        // The second argument is how long the wait may last, and the text names what was being
        // waited for when it fails.
        game.WaitUntil(() => game.Field<bool>("isLevelMode") && game.Field<Counter>("counter").isStartInfo, 60, "the level");
        ToggleEditor(game);
        Assert.True(game.Field<bool>("isEditorMode"));
    }

    [Fact]
    public void EditorOpensInALevelSwitchesModesAndViewsAndLeavesTheBallOnTheSegment()
    {
        Play(game =>
        {
            OpenEditor(game);
            CoasterEditor editor = game.Field<CoasterEditor>("editor");
            Assert.Equal(CoasterEditor.EditorMode.Placement, editor.editorMode);
            game.Tap(Key.D1);
            Assert.Equal(CoasterEditor.EditorMode.Select, editor.editorMode);
            Key[] modeKeys = { Key.D1, Key.D2, Key.D3, Key.D4, Key.D5, Key.D6, Key.D7, Key.D8, Key.D9 };
            // Walking from D9 down to D1 makes each tap change the mode, and D1 to D9 map to enum
            // values 0 to 8.
            for (int mode = 8; mode >= 0; mode--)
            {
                game.Tap(modeKeys[mode]);
                Assert.Equal((CoasterEditor.EditorMode)mode, editor.editorMode);
            }
            game.Tap(Key.D5);           // move mode: the mouse shifts the whole coaster
            Microsoft.DirectX.Vector3 start = game.Field<Coaster>("coaster").segments[0].pos;
            // The first move sets where the mouse starts, and the move 60 pixels to the right is
            // what drags the coaster.
            game.MouseMove(100, 100);
            game.Frames(2);
            game.MouseMove(160, 100);
            game.Frames(3);
            Assert.NotEqual(start, game.Field<Coaster>("coaster").segments[0].pos);
            Coaster sloped = game.Field<Coaster>("coaster");
            float[] radius = new float[sloped.nSegments];
            // The horizontal distance of each segment from segment 0 is recorded, so the check
            // after the turn does not depend on height.
            for (int i = 1; i < radius.Length; i++) radius[i] = Horizontal(sloped.segments[i].pos - sloped.segments[0].pos);
            game.RightMouseDown(160, 100);      // the right button turns the coaster about segment 0
            game.Frames(2);
            game.MouseMove(220, 100);
            game.Frames(3);
            game.RightMouseUp(220, 100);
            // xUnit rounds both values to one decimal place here, so turning about segment 0 must
            // keep each horizontal distance to within that.
            for (int i = 1; i < radius.Length; i++) Assert.Equal(radius[i], Horizontal(sloped.segments[i].pos - sloped.segments[0].pos), 1);
            game.Tap(Key.F2);
            Assert.Equal(CoasterEditor.ViewMode.top, editor.viewMode);
            game.Tap(Key.F3);
            Assert.Equal(CoasterEditor.ViewMode.free, editor.viewMode);
            game.Tap(Key.F1);
            Assert.Equal(CoasterEditor.ViewMode.along, editor.viewMode);

            game.Tap(Key.D1);
            game.Tap(Key.End);
            Coaster coaster = game.Field<Coaster>("coaster");
            Assert.Equal(coaster.nSegments - 1, editor.currentSegment);
            ToggleEditor(game);
            Assert.False(game.Field<bool>("isEditorMode"));
            // Leaving the editor with the last point selected puts the ball on the segment before
            // it.
            Assert.Equal(coaster.nSegments - 2, game.Field<PlayerBall>("ball").ride.segmentNum);
        }, 1002, 1001);             // Laguna 2 runs down a slope, so its segments lie at different heights
    }

    static float Horizontal(Microsoft.DirectX.Vector3 v) { return (float)System.Math.Sqrt(v.X * v.X + v.Z * v.Z); }

    [Fact]
    public void SegmentsAreAddedAndRemovedRailingsSwitchedAndTheCoasterSmoothed()
    {
        Play(game =>
        {
            OpenEditor(game);
            CoasterEditor editor = game.Field<CoasterEditor>("editor");
            int segments = game.Field<Coaster>("coaster").nSegments;
            game.Tap(Key.End);
            game.Tap(Key.Return);
            // With the last segment selected, Return adds one segment and Delete removes one, so
            // the count returns to where it started.
            Assert.Equal(segments + 1, game.Field<Coaster>("coaster").nSegments);
            game.Tap(Key.Delete);
            Assert.Equal(segments, game.Field<Coaster>("coaster").nSegments);

            game.Tap(Key.Home);
            Coaster coaster = game.Field<Coaster>("coaster");
            // Column 1 holds the left railing and column 0 the right one; NumPad2 switches the
            // left and NumPad1 the right.
            bool left = coaster.railingsT[0, 1] != null, right = coaster.railingsT[0, 0] != null;
            game.Tap(Key.NumPad2);
            game.Tap(Key.NumPad1);
            Assert.Equal(!left, coaster.railingsT[0, 1] != null);
            Assert.Equal(!right, coaster.railingsT[0, 0] != null);

            // The old buffer is kept so that the check below can see F7 replace it with a new
            // object.
            object buffer = coaster.segments[0].vertexBuffer;
            game.Tap(Key.D7);           // smooth mode: F7 recalculates the segments and their buffers
            game.Tap(Key.F7);
            Assert.Equal(CoasterEditor.EditorMode.SmoothCoaster, editor.editorMode);
            Assert.NotSame(buffer, coaster.segments[0].vertexBuffer);

            game.Tap(Key.D1);
            game.Tap(Key.End);
            game.Wheel(-120);           // the second-to-last segment loses its railings
            game.Frames(3);
            // One notch of the wheel down from the last segment selects row nSegments - 2.
            int row = coaster.nSegments - 2;
            Assert.Equal(row, editor.currentSegment);
            // A railing is switched off only where one exists, so the row ends with none on either
            // side.
            if (coaster.railingsT[row, 0] != null) game.Tap(Key.NumPad1);
            if (coaster.railingsT[row, 1] != null) game.Tap(Key.NumPad2);
            game.Tap(Key.D2);
            game.Tap(Key.End);
            game.Tap(Key.Return);       // a segment added after it has none either
            coaster = game.Field<Coaster>("coaster");
            Assert.Equal(segments + 1, coaster.nSegments);
            Assert.Null(coaster.railingsT[row + 1, 0]);
            Assert.Null(coaster.railingsT[row + 1, 1]);

            game.Tap(Key.D1);           // ice mapping on the first segment: the right button has no segment before it
            game.Tap(Key.Home);
            game.Tap(Key.D4);
            Assert.Equal(0, editor.currentSegment);
            // No check follows: the drag only has to run through its frames without failing when
            // there is no segment before the first one.
            game.RightMouseDown(100, 100);
            game.MouseMove(140, 100);
            game.Frames(3);
            game.RightMouseUp(140, 100);
            game.Frames(3);
        });
    }

    [Fact]
    public void GeneratedCoasterIsSavedAndLoadedBackThroughTheFileDialogs()
    {
        string path = Path.Combine(Path.GetTempPath(), "generated.coaster");
        // The file is removed first so that the wait for it to exist can only be met by this save.
        File.Delete(path);
        Play(game =>
        {
            OpenEditor(game);
            game.Tap(Key.D6);
            Coaster before = game.Field<Coaster>("coaster");
            game.Tap(Key.F7);
            // F7 in this mode replaces the coaster object, which is why the wait compares
            // references.
            game.WaitUntil(() => game.Field<Coaster>("coaster") != before, 30, "the generated coaster");
            // F5 stays held while the dialog is answered and is released only after the file
            // exists.
            game.KeyDown(Key.F5);
            game.AnswerFileDialog(path);
            game.WaitUntil(() => File.Exists(path), 10, "the saved file");
            game.KeyUp(Key.F5);
            game.Frames(2);
            Coaster generated = game.Field<Coaster>("coaster");

            game.KeyDown(Key.F6);
            game.AnswerFileDialog(path);
            game.WaitUntil(() => game.Field<Coaster>("coaster") != generated, 30, "the loaded coaster");
            // F6 was let go while the dialog had the input, so the game window got no release.
            Coaster loaded = game.Field<Coaster>("coaster");
            Assert.Equal(generated.nSegments, loaded.nSegments);
            for (int i = 0; i < loaded.nSegments; i++) Assert.Equal(generated.segments[i].pos, loaded.segments[i].pos);

            game.Frames(2);         // pressed again, F6 opens the dialog again
            game.KeyDown(Key.F6);
            game.AnswerFileDialog(path);
            game.WaitUntil(() => game.Field<Coaster>("coaster") != loaded, 30, "the coaster loaded again");
            game.KeyUp(Key.F6);
        });
        File.Delete(path);
    }

    [Fact]
    public void TextureDialogStoresTheChosenFileUnderCoaster()
    {
        Play(game =>
        {
            OpenEditor(game);
            game.Tap(Key.D9);
            CoasterEditor editor = game.Field<CoasterEditor>("editor");
            Coaster.CoasterSegment segment = game.Field<Coaster>("coaster").segments[editor.currentSegment];
            // The names are cloned so the later comparison is not made against the same array that
            // the paste could change.
            string[] names = (string[])segment.textureFilenames.Clone();
            float scale = segment.textureScaleArgX;
            game.KeyDown(Key.LeftControl);      // pasting before anything was copied changes nothing
            game.Tap(Key.V);
            game.KeyUp(Key.LeftControl);
            Assert.Equal(names, segment.textureFilenames);
            Assert.Equal(scale, segment.textureScaleArgX);
            game.KeyDown(Key.T);
            game.AnswerFileDialog(Path.Combine(GameSetup.executablePath, "textures", "coaster", "metall2.jpg"));
            // The absolute path chosen in the dialog is stored relative to the textures folder,
            // with a forward slash.
            game.WaitUntil(() => game.Field<Coaster>("coaster").segments[editor.currentSegment].textureFilenames[0] == "coaster/metall2.jpg", 10, "the texture name");
            game.KeyUp(Key.T);
        });
    }
}
