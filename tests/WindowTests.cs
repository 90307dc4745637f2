/*
 * Checks the start arguments and the window. Fullscreen size is checked both through a running
 * game and by a direct call on the display mode checker. Screensize arguments, resizing and
 * minimising are checked in a running game, and so are the debug overlay and its tuning keys. Each
 * game is started with the start argument strings given to Play, and window changes are made on
 * the game thread.
 */
using System;
using System.Drawing;
using System.Windows.Forms;
using Microsoft.DirectX.DirectInput;
using RollinCoaster;
using Xunit;

// J1, J19, J20: the start arguments, resizing and minimising the window, and the debug overlay.
public class WindowTests
{
    [Fact]
    public void FullscreenTakesTheNearestDisplayModeOfTheScreen()
    {
        // A wanted size of 5000 by 4000 is expected to give way to the primary screen's own size.
        GameSetup.fullScreenXWanted = 5000;
        GameSetup.fullScreenYWanted = 4000;
        GameRun.WriteSetup(false);
        GameRun.Play(new[] { "fullscreen" }, game =>
        {
            game.Frames(2);
            Rectangle screen = Screen.PrimaryScreen.Bounds;
            Assert.False(GameSetup.isWindowed);
            Assert.Equal(new Size(screen.Width, screen.Height), new Size(GameSetup.fullScreenX, GameSetup.fullScreenY));
            // In fullscreen the window has no border.
            Assert.Equal(FormBorderStyle.None, game.engine.FormBorderStyle);
        }, isSetupKept: true);
    }

    [Fact]
    public void FullscreenFallsBackToWindowedWithoutDisplayModes()
    {
        int x = 800, y = 600, hz = 60;
        // With an empty list of display heights, no mode can match, so fullscreen is refused.
        DisplayModeManager.adapterDisplayHeight = new int[0];
        Assert.False(DisplayModeManager.CheckFullScreenResolution(ref x, ref y, ref hz));
    }

    [Fact]
    public void ScreensizeSetsTheWindowRaisingEachValueToAtLeast200()
    {
        // The values 120 and 320 are asked for; 120 is raised to 200 and 320 stays as it is.
        GameRun.Play(new[] { "windowed", "screensize", "120", "320" }, game =>
        {
            game.Frames(2);
            Assert.Equal(new Size(200, 320), new Size(GameSetup.windowSizeX, GameSetup.windowSizeY));
            Assert.Equal(new Size(200, 320), game.engine.ClientSize);
        });
    }

    [Fact]
    public void ResizingResetsTheDeviceToTheNewSizeAndMinimisingPauses()
    {
        GameRun.Play(new[] { "windowed" }, game =>
        {
            game.SkipIntro();
            // The new client size is set on the game thread, and the wait holds until the setup
            // reports 520 by 410.
            game.OnGameThread(() => game.engine.ClientSize = new Size(520, 410));
            game.WaitUntil(() => GameSetup.windowSizeX == 520 && GameSetup.windowSizeY == 410, 10, "the device reset");
            // The aspect ratio is 520/410 ≈ 1.268, checked to three decimals.
            Assert.Equal(520f / 410f, GameSetup.aspect, 3);

            game.OnGameThread(() => game.engine.WindowState = FormWindowState.Minimized);
            game.WaitUntil(() => game.Field<bool>("pause"), 10, "the pause");
            float time = game.Field<Counter>("counter").timeSecs;
            // The counter's time is read after the pause begins, and it must be unchanged after
            // 300 ms.
            System.Threading.Thread.Sleep(300);
            Assert.Equal(time, game.Field<Counter>("counter").timeSecs);
        });
    }

    [Fact]
    public void DebugShowsTheStatsAndTheTuningKeysChangeLavaAndHaze()
    {
        GameRun.Play(new[] { "windowed", "debug" }, game =>
        {
            game.SkipIntro();
            Assert.True(GameSetup.DEBUG);
            Counter counter = game.Field<Counter>("counter");
            // The stats string may still be null before the first stats are drawn, so null counts
            // as empty.
            game.WaitUntil(() => (GameRun.Field<string>(counter, "statString") ?? "").Contains(" VB#"), 10, "the stats line");
            Assert.Contains("lava fraction", string.Join("|", counter.moreStats));

            LavaMap lava = game.Field<LavaMap>("lava");
            LightProperties light = game.Field<LightProperties>("light");
            float lavaBefore = lava.wantedLavaFraction, hazeBefore = light.hazeHeightMenu;
            // D0 and H are held together for ten frames: the wanted lava fraction must rise and
            // the menu haze height must fall.
            game.KeyDown(Key.D0);
            game.KeyDown(Key.H);
            game.Frames(10);
            game.KeyUp(Key.H);
            game.KeyUp(Key.D0);
            game.Frames(2);
            Assert.True(lava.wantedLavaFraction > lavaBefore);
            Assert.True(light.hazeHeightMenu < hazeBefore);
        });
    }
}
