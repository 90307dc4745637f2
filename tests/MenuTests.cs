using System.IO;
using Microsoft.DirectX.DirectInput;
using RollinCoaster;
using Xunit;

// J4-J6, J9, J13-J16, J18: the menus, played with keys in the game window.
public class MenuTests
{
    /// <summary>
    /// The file a profile is saved under, the same path WriteProfile writes.
    /// </summary>
    static string Profile(string name) => Path.Combine(GameRun.DataPath, name + ".plr");

    [Fact]
    public void ChoosingAProfileOpensTheMainMenuAsThatPlayer()
    {
        GameRun.DeleteProfiles();
        GameRun.WriteProfile("ann", 3);
        GameRun.Play(new[] { "windowed" }, game =>
        {
            game.SkipIntro();
            // The earlier DeleteProfiles leaves ann.plr as the only profile listed.
            Assert.Equal(new[] { "ann.plr" }, GameMenu.playerFileNames);
            game.Choose(0);
            game.WaitMenu(GameMenu.MenuType.Main);
            Assert.Equal("ann", game.Field<PlayerData>("player").name);
            Assert.Equal(3, game.Field<PlayerData>("player").totalGold);
        });
    }

    [Fact]
    public void CorruptedProfileIsShownAndCannotBeChosen()
    {
        GameRun.DeleteProfiles();
        // Text that is not a profile, so the game lists the file but cannot load it.
        File.WriteAllText(Profile("broken"), "not a profile");
        GameRun.Play(new[] { "windowed" }, game =>
        {
            game.SkipIntro();
            game.Tap(Key.DownArrow);    // the arrow keys move the cursor onto the entries
            game.Tap(Key.UpArrow);
            game.WaitUntil(() => GameMenu.txt[0].textString == "Corrupted player-file. Unable to load", 10, "the corrupted-file text");
            Assert.True(GameMenu.isBlocked[0]);
            // Return on a blocked entry leaves the player select open.
            game.Tap(Key.Return);
            Assert.Equal(GameMenu.MenuType.PlayerSelect, GameMenu.currentMenu);
        });
    }

    [Fact]
    public void NewProfileIsTypedAndWritten()
    {
        GameRun.DeleteProfiles();
        GameRun.Play(new[] { "windowed" }, game =>
        {
            game.SkipIntro();
            // With no profiles, the new-player entry is at 0; with one profile, as in the next
            // test, it is at 1.
            game.Choose(0);
            // Shift is held while z is tapped, which makes it a capital, and Type turns the space
            // and the digit into Space and D9, so the saved name is Zed 9.
            game.KeyDown(Key.LeftShift);
            game.Type("z");
            game.KeyUp(Key.LeftShift);
            game.Type("ed 9");
            game.Tap(Key.Return);
            game.WaitMenu(GameMenu.MenuType.Main);
        });
        // Read after Play has returned, when the game has ended: a new profile starts on level
        // 1001 of course Laguna.
        PlayerData written = new PlayerData(Profile("Zed 9"));
        Assert.False(written.isError);
        Assert.Equal(1001, written.currentLevelIndex);
        Assert.Equal("Laguna", written.currentCoarse);
    }

    [Fact]
    public void NameEntryErasesRefusesAnExistingNameAndCancels()
    {
        GameRun.DeleteProfiles();
        GameRun.WriteProfile("ab", 0);
        GameRun.Play(new[] { "windowed" }, game =>
        {
            game.SkipIntro();
            game.Choose(1);
            game.Type("abc");
            // Back removes the c; the label shows the name followed by an underscore.
            game.Tap(Key.Back);
            Assert.Equal("ab_", GameMenu.buttons[GameMenu.entriesInd[1]].textObject.textString);
            game.Tap(Key.Return);
            Assert.True(GameMenu.isNameAlreadyExists);
            Assert.Equal(GameMenu.MenuType.PlayerSelect, GameMenu.currentMenu);
            game.Tap(Key.Escape);
            Assert.Equal("New player", GameMenu.buttons[GameMenu.entriesInd[1]].textObject.textString);
            Assert.False(GameMenu.isEnterNameWasPressed);
        });
        // Only ab.plr exists afterwards, so neither the refused name nor the cancelled entry wrote
        // a file.
        Assert.Equal(new[] { Profile("ab") }, Directory.GetFiles(GameRun.DataPath, "*.plr"));
    }

    [Fact]
    public void HoldingLeftShiftDeleteDeletesTheHoveredProfile()
    {
        GameRun.DeleteProfiles();
        GameRun.WriteProfile("old", 0);
        GameRun.Play(new[] { "windowed" }, game =>
        {
            game.SkipIntro();
            game.Tap(Key.DownArrow);
            game.Tap(Key.UpArrow);
            // The delete acts on the hovered entry, so the cursor must rest on it before the keys
            // go down.
            game.WaitUntil(() => GameMenu.isMouseOverEntry, 10, "the cursor over the profile");
            game.KeyDown(Key.LeftShift);
            game.KeyDown(Key.Delete);
            // Both keys stay held until the file is gone and are released before the count is
            // checked.
            game.WaitUntil(() => !File.Exists(Profile("old")), 15, "the profile to be deleted");
            game.KeyUp(Key.Delete);
            game.KeyUp(Key.LeftShift);
            game.Frames(2);
            Assert.Equal(0, GameMenu.nPlayerFiles);
        });
    }

    [Fact]
    public void BallsBeyondTheCredsAreBlockedAndAnAffordableOneIsChosen()
    {
        GameRun.DeleteProfiles();
        GameRun.WriteProfile("rich", 7);
        GameRun.Play(new[] { "windowed" }, game =>
        {
            game.SkipIntro();
            game.Choose(0);
            game.WaitMenu(GameMenu.MenuType.Main);
            game.Choose(1);
            game.WaitMenu(GameMenu.MenuType.BallSelect);
            // With totalGold 7, the first two balls are open and the third is blocked; choosing
            // entry 1 then sets ballType 1.
            Assert.Equal(new[] { false, false, true }, new[] { GameMenu.isBlocked[0], GameMenu.isBlocked[1], GameMenu.isBlocked[2] });
            Assert.Equal(3, GameMenu.entries.Length);
            game.Choose(1);
            game.WaitMenu(GameMenu.MenuType.Main);
            Assert.Equal(1, game.Field<PlayerBall>("ball").ballType);
        });
    }

    // Main menu -> Options -> the given setup page.
    static void OpenSetup(GameRun game, int page, GameMenu.MenuType menu)
    {
        // Choose(0) picks the first listed profile, which each caller writes beforehand; main menu
        // entry 3 opens Setup.
        game.SkipIntro();
        game.Choose(0);
        game.WaitMenu(GameMenu.MenuType.Main);
        game.Choose(3);
        game.WaitMenu(GameMenu.MenuType.Setup);
        game.Choose(page);
        game.WaitMenu(menu);
    }

    [Fact]
    public void ControllerBindingsAreRebound_SavedAndReadAtTheNextStart()
    {
        GameRun.DeleteProfiles();
        GameRun.WriteProfile("pad", 0);
        GameRun.Play(new[] { "windowed" }, game =>
        {
            OpenSetup(game, 0, GameMenu.MenuType.ControllerSetup);
            game.Choose(1);             // keyboard: accelerate
            game.Tap(Key.W);
            game.WaitUntil(() => KeyboardHandler.keys[(int)KeyboardHandler.Keys.Acc] == Key.W, 5, "the new key");
            // The brake binding is kept to show that Escape leaves it unchanged.
            Key brake = KeyboardHandler.keys[1];
            game.Choose(2);             // Escape cancels the wait for a key
            game.Tap(Key.Escape);
            Assert.Equal(brake, KeyboardHandler.keys[1]);
            Assert.Equal(GameMenu.MenuType.ControllerSetup, GameMenu.currentMenu);
            game.Choose(11);            // mouse: break
            // A left press while the game waits for input binds mouse button 0, which the second
            // run checks.
            game.MouseDown(5, 5);
            game.Frames(3);
            game.MouseUp(5, 5);
            game.Frames(3);
            game.Choose(18);            // joystick: break
            byte[] buttons = new byte[StandInGameControl.NumberButtons];
            buttons[6] = 0x80;
            StandInGameControl.State = new JoystickState(0, 0, 0, 0, buttons);
            game.Frames(3);
            StandInGameControl.State = new JoystickState(0, 0, 0, 0, new byte[StandInGameControl.NumberButtons]);
            game.Frames(3);
            // One press moves the sensitivity to Mid, which the second run expects.
            game.Choose(29);            // mouse sensitivity
        });
        KeyboardHandler.keys = null;
        // isSetupKept skips writing the default setup, so this run reads the bindings the first
        // run saved.
        GameRun.Play(new[] { "windowed" }, game =>
        {
            game.SkipIntro();
            Assert.Equal(Key.W, KeyboardHandler.keys[(int)KeyboardHandler.Keys.Acc]);
            Assert.Equal(MouseKeyboardHandler.Action.Break, game.Field<MouseKeyboardHandler>("mouse").buttonActionMap[0]);
            Assert.Equal(JoystickHandler.Action.Break, game.Field<JoystickHandler>("joystick").buttonActionMap[6]);
            Assert.Equal(GameSetup.Grade.Mid, GameSetup.mouseSensitivityLevel);
        }, isSetupKept: true);
    }

    [Fact]
    public void ControllerDevicesAndDefaultsAreSwitched()
    {
        GameRun.DeleteProfiles();
        GameRun.WriteProfile("pad", 0);
        GameRun.Play(new[] { "windowed" }, game =>
        {
            OpenSetup(game, 0, GameMenu.MenuType.ControllerSetup);
            game.Choose(27);            // force feedback off
            Assert.False(GameSetup.isUseForceFeedback);
            game.Choose(26);            // joystick off: force feedback stays off
            game.Choose(27);
            Assert.False(GameSetup.isUseForceFeedback);
            game.Choose(24);            // keyboard off
            game.Choose(25);            // mouse off: the keyboard comes back on
            Assert.True(GameSetup.isUseKeyboard);
            Assert.False(GameSetup.isUseMouse);
            Assert.False(GameSetup.isUseJoystick);
            // Changed directly from the test thread so the default setup has something to undo: it
            // puts Jump back to Z and the sensitivity back to Min.
            KeyboardHandler.keys[(int)KeyboardHandler.Keys.Jump] = Key.Q;
            game.Choose(28);            // default setup
            Assert.Equal(Key.Z, KeyboardHandler.keys[(int)KeyboardHandler.Keys.Jump]);
            Assert.Equal(GameSetup.Grade.Min, GameSetup.mouseSensitivityLevel);
        });
    }

    [Fact]
    public void AudioSetupSwitchesMusicAndStepsTheVolumes()
    {
        GameRun.DeleteProfiles();
        GameRun.WriteProfile("ears", 0);
        GameRun.Play(new[] { "windowed" }, game =>
        {
            OpenSetup(game, 1, GameMenu.MenuType.AudioSetup);
            // Entry 0 switches music off, entry 1 steps the music volume to 0, and entry 2
            // followed by another Return leaves the effects volume at 10.
            game.Choose(0);
            Assert.False(GameSetup.isMusic);
            game.Choose(1);
            Assert.Equal(0, GameSetup.volumeMusic);
            game.Choose(2);
            game.Tap(Key.Return);
            Assert.Equal(10, GameSetup.volumeSFX);
        });
        GameRun.Play(new[] { "windowed" }, game =>
        {
            game.SkipIntro();
            // The music switch survives into the next start.
            Assert.False(GameSetup.isMusic);
        }, isSetupKept: true);
    }

    [Fact]
    public void VideoChangesAskToSaveAndSaveAndExitEndsTheGame()
    {
        GameRun.DeleteProfiles();
        GameRun.WriteProfile("eyes", 0);
        GameRun.Play(new[] { "windowed" }, game =>
        {
            OpenSetup(game, 2, GameMenu.MenuType.VideoSetup);
            game.Choose(3);             // quality Mid -> High, saved at once
            Assert.Equal(GameSetup.Grade.High, GameSetup.computerPerformance);
            Assert.True(GameMenu.isBlocked[1]);     // resolution only with full screen wanted
            game.Choose(0);
            Assert.True(GameSetup.isWantFullscreen);
            game.Choose(2);
            game.Choose(1);
            // Entry 1, with full screen wanted, takes the current display width.
            Assert.Equal(DisplayModeManager.CurrentDisplayWidth(), GameSetup.fullScreenXWanted);
            // Leaving the page with unsaved changes opens MadeChanges; ignore returns to Setup,
            // and the second pass saves and exits.
            game.Choose(5);
            game.WaitMenu(GameMenu.MenuType.MadeChanges);
            game.Choose(1);             // ignore
            game.WaitMenu(GameMenu.MenuType.Setup);
            game.Choose(2);
            game.WaitMenu(GameMenu.MenuType.VideoSetup);
            game.Choose(5);
            game.WaitMenu(GameMenu.MenuType.MadeChanges);
            game.Choose(0);             // save and exit
            game.WaitUntil(() => GameMenu.isExit, 10, "the game to end");
        });
        // With no "windowed" argument, this run checks that the game starts not windowed and keeps
        // the High quality from the saved setup.
        GameRun.Play(new string[0], game =>
        {
            game.Frames(2);
            Assert.False(GameSetup.isWindowed);
            Assert.Equal(GameSetup.Grade.High, GameSetup.computerPerformance);
        }, isSetupKept: true);
    }

    [Fact]
    public void GameSetupSwitchesHelpAndRealisticSpin()
    {
        GameRun.DeleteProfiles();
        GameRun.WriteProfile("spin", 0);
        GameRun.Play(new[] { "windowed" }, game =>
        {
            OpenSetup(game, 3, GameMenu.MenuType.GameSetup);
            // Entries 0 and 1 switch help texts off and realistic spin on, as the second run
            // checks.
            game.Choose(0);
            game.Choose(1);
        });
        GameRun.Play(new[] { "windowed" }, game =>
        {
            game.SkipIntro();
            Assert.False(GameSetup.isShowHelpTexts);
            Assert.True(GameSetup.isUseRealisticPhysics);
        }, isSetupKept: true);
    }

    [Fact]
    public void ExitGameInTheMainMenuEndsTheGame()
    {
        GameRun.DeleteProfiles();
        GameRun.WriteProfile("bye", 0);
        GameRun.Play(new[] { "windowed" }, game =>
        {
            game.SkipIntro();
            game.Choose(0);
            game.WaitMenu(GameMenu.MenuType.Main);
            // Entry 4 of the main menu exits, and the game sets isExit.
            game.Choose(4);
            game.WaitUntil(() => GameMenu.isExit, 10, "the game to end");
        });
    }
}
