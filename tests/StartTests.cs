/*
 * Checks the game's first start, when no setup file exists. The missing setup file is reported in
 * a message box, and while performance grading runs the intro cannot be skipped. The grading
 * writes the setup file, and once it is written the player select menu is showing. The setup is
 * kept after the game ends, so the mouse buttons it stores can be loaded and checked; the second
 * test only checks that a tap skips the intro.
 */
using System.IO;
using Microsoft.DirectX.DirectInput;
using RollinCoaster;
using Xunit;

// J1-J3: the start, the intro and the automatic performance grading.
public class StartTests
{
    [Fact]
    public void FirstStartGradesPerformanceWritesSetupAndSkipsIntroToPlayerSelect()
    {
        GameSetup.executablePath = System.Windows.Forms.Application.StartupPath;
        // Deleting the setup file and turning on auto detection make this run take the first-start
        // path.
        File.Delete(GameSetup.setupFilename);
        GameSetup.isAutoDetectPerformance = true;
        GameRun run = GameRun.Play(new[] { "windowed" }, game =>
        {
            // The intro cannot be skipped while the grading runs, and the grading waits for its end.
            game.Frames(5);
            // A tap five frames in must leave the intro showing, because the grading is still
            // running.
            game.Tap(Key.Space);
            Assert.True(game.Field<bool>("isIntro"));
            // The grading may take up to 120 seconds, and when its setup file exists the intro is
            // over.
            game.WaitUntil(() => File.Exists(GameSetup.setupFilename), 120, "setup.bin from the grading");
            Assert.False(game.Field<bool>("isIntro"));
            Assert.Equal(GameMenu.MenuType.PlayerSelect, GameMenu.currentMenu);
            // The last visible entry of the player select menu is the button for a new player.
            Assert.Equal("New player", GameMenu.buttons[GameMenu.entriesInd[GameMenu.entriesInd.Length - 1]].textObject.textString);
        }, isSetupKept: true);

        // Only one message box is shown, and its text includes the full path of the missing file.
        Assert.Equal(new[] { "Unable to read setup. Default setup will be used.\nCould not find file \"" + GameSetup.setupFilename + "\"" }, run.messageBoxes);
        // The grading turns auto detection off once it has run.
        Assert.False(GameSetup.isAutoDetectPerformance);
        // the default mouse buttons are written: accelerate, speed boost and brake
        MouseKeyboardHandler mouse = new MouseKeyboardHandler();
        GameSetup.LoadSetup(GameSetup.setupFilename, new JoystickHandler(), mouse);
        // The stored order maps the first three mouse buttons to accelerate, speed boost and
        // brake.
        Assert.Equal(new[] { MouseKeyboardHandler.Action.Accelerate, MouseKeyboardHandler.Action.SpeedBoost, MouseKeyboardHandler.Action.Break }, mouse.buttonActionMap);
    }

    [Fact]
    public void KeyPressSkipsTheIntroOnceGraded()
    {
        GameRun.Play(new[] { "windowed" }, game =>
        {
            game.Frames(5);
            Assert.True(game.Field<bool>("isIntro"));
            game.Tap(Key.Space);
            // The tap must end the intro within ten seconds and leave the player select menu
            // showing.
            game.WaitUntil(() => !game.Field<bool>("isIntro"), 10, "the intro to be skipped");
            Assert.Equal(GameMenu.MenuType.PlayerSelect, GameMenu.currentMenu);
        });
    }
}
