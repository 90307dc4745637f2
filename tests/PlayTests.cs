/*
 * Drives the running game through GameRun to check how a level is started, ridden, paused and
 * ended. Each test deletes the saved profiles, writes one profile and launches the game windowed,
 * then runs its steps inside the callback. The helpers chain together: StartLevel reaches the main
 * menu, starts the level, and gets past the start info and countdown. Every wait names what it
 * awaits and gives up after its number of seconds. Changes to the ball go through OnGameThread,
 * and checks made after Play returns read the profile file saved under DataPath.
 */
using System.IO;
using Microsoft.DirectX.DirectInput;
using RollinCoaster;
using Xunit;

// J7, J8, J10-J12: starting, riding, pausing and ending a level.
public class PlayTests
{
    // From the start to the first frames of the player's current level, past its start info and countdown.
    static void StartLevel(GameRun game)
    {
        // Split into two steps so that tests which first visit other menus can call
        // PlayFromMainMenu on its own.
        ToMainMenu(game);
        PlayFromMainMenu(game);
    }

    static void ToMainMenu(GameRun game)
    {
        // After the intro, entry 0 of the first menu is picked, and the main menu must be current
        // before anything else is chosen.
        game.SkipIntro();
        game.Choose(0);
        game.WaitMenu(GameMenu.MenuType.Main);
    }

    static void PlayFromMainMenu(GameRun game)
    {
        game.Choose(0);
        // Both flags are checked, because a level is only playable once level mode is on and menu
        // mode is off; loading may take up to 60 seconds.
        game.WaitUntil(() => game.Field<bool>("isLevelMode") && !game.Field<bool>("isMenuMode"), 60, "the level");
        PlayFromStartInfo(game);
    }

    static void PlayFromStartInfo(GameRun game)
    {
        // The counter is fetched once and reused inside the lambdas, so each check reads its
        // current flags.
        Counter counter = game.Field<Counter>("counter");
        // Space is tapped only after the start info is up, its texts are displayed and the prompt
        // reads exactly this text.
        game.WaitUntil(() => counter.isStartInfo && GameRun.Field<bool>(counter, "isInfoStartTextsDisplayed") && GameRun.Field<TextObject>(counter, "textPressToContinue").textString == "Press any key or button to start", 30, "the start info");
        game.Tap(Key.Space);
        // Play begins only when both the start info and the countdown flags are off, so a test's
        // first input lands in the ride.
        game.WaitUntil(() => !counter.isStartInfo && !counter.isStartCountdown, 20, "the countdown to end");
    }

    [Fact]
    public void LevelStartsAndTheBallRollsAlongTheTrack()
    {
        GameRun.DeleteProfiles();
        GameRun.WriteProfile("rider", 0);
        GameRun.Play(new[] { "windowed" }, game =>
        {
            StartLevel(game);
            PlayerBall ball = game.Field<PlayerBall>("ball");
            // The segment is recorded first, so the wait checks progress relative to where the
            // ride began and not an absolute index.
            int start = ball.ride.segmentNum;
            RollUntil(game, () => ball.ride.segmentNum >= start + 3, 60, "the ball to roll three segments");
            // the HUD shows the spin and the energy
            Counter counter = game.Field<Counter>("counter");
            // The RPM text starts as "0"; a different text shows that the HUD follows the ball's
            // spin.
            game.WaitUntil(() => GameRun.Field<TextObject>(counter, "textRpm1").textString != "0", 5, "the RPM on the HUD");
            // The energy is formatted with "N0" (no decimals, with group separators), and the
            // result must match the HUD text exactly.
            Assert.Equal(ball.rollinProp.energy.ToString("N0"), GameRun.Field<TextObject>(counter, "textEnergy1").textString);
            // the distant map leaves out the level's own part in each tile under it
            GroundMap distant = game.Field<GroundMap>("distGroundMap");
            // A tile of c by r vertices makes (c-1)·(r-1) quads of two triangles, which is 6
            // indices each. A 5 by 5 tile is full at 16·6 = 96 indices, so any smaller count marks
            // that tile as trimmed.
            int trimmed = 0;
            for (int ix = 0; ix < distant.subGrid.subGridCols; ix++)
                for (int iz = 0; iz < distant.subGrid.subGridRows; iz++)
                    if (distant.subGrid.fineIndicesCount[ix, iz] < (distant.fineSubCellCols[ix, iz] - 1) * (distant.fineSubCellRows[ix, iz] - 1) * 6) trimmed++;
            // More than one trimmed tile is required, and the message reports the count found.
            Assert.True(trimmed > 1, trimmed + " tiles trimmed");
        });
        // After the game ends, the saved profile must list level 1001 among the levels tried.
        Assert.Contains(1001, new PlayerData(Path.Combine(GameRun.DataPath, "rider.plr")).levelsTried);
    }

    // Holds the forward key until the condition holds.
    static void RollUntil(GameRun game, System.Func<bool> condition, double seconds, string what)
    {
        // The key is released after the wait, so it is not left held into the steps that follow.
        game.KeyDown(Key.UpArrow);
        game.WaitUntil(condition, seconds, what);
        game.KeyUp(Key.UpArrow);
    }

    // Puts the ball a few segments before the finish, as leaving the editor there does.
    static void PlaceBallNearTheFinish(GameRun game)
    {
        // The placement counts back from the segment count: with 100 segments the ball goes to
        // segment 97.
        PlaceBallAtSegment(game, game.Field<Coaster>("coaster").nSegments - 3);
    }

    static void PlaceBallAtSegment(GameRun game, int segment)
    {
        // This runs on the game thread because it changes the ball and camera while frames are
        // being drawn.
        game.OnGameThread(() => game.Field<PlayerBall>("ball").PlaceBallAtSegment(game.Field<Coaster>("coaster").segments[segment], game.Field<Camera>("camera"), 0));
    }

    // Presses a key on each result page until the after-level menu shows.
    static void ToTheAfterLevelMenu(GameRun game)
    {
        // Both result pages are passed in order: Score, then RecordTime.
        foreach (FlyScreen.ScreenType page in new[] { FlyScreen.ScreenType.Score, FlyScreen.ScreenType.RecordTime })
        {
            // Each page must be showing, with its title at Done and its text removal counter run
            // down close to zero, before the key is tapped.
            game.WaitUntil(() => FlyScreen.screenType == page && FlyScreen.currentTitle == FlyScreen.Title.Done && FlyScreen.removeTextCounter < 0.001f, 60, "the end of the " + page + " page");
            game.Tap(Key.Space);
        }
        // The flag and the menu type are both awaited, so the entries are in place before the test
        // chooses from them.
        game.WaitUntil(() => GameMenu.isAfterLevelMenu, 60, "the after-level menu");
        game.WaitMenu(GameMenu.MenuType.AfterLevelInGame);
    }

    [Fact]
    public void FinishingALevelAddsCredsOnceAndContinueSavesTheProfile()
    {
        GameRun.DeleteProfiles();
        GameRun.WriteProfile("winner", 0);
        GameRun.Play(new[] { "windowed" }, game =>
        {
            StartLevel(game);
            PlaceBallNearTheFinish(game);
            // The forward key is held from near the finish until the victory flag is set.
            RollUntil(game, () => game.Field<bool>("isVictory"), 60, "the victory");
            // a first ride sets the records: the new values are shown, not the missing old ones
            Assert.StartsWith("New record highest RPM: ", FlyScreen.textRecordRPMmax.textString);
            Assert.DoesNotContain("---", FlyScreen.textRecordRPMmax.textString);
            ToTheAfterLevelMenu(game);
            PlayerData player = game.Field<PlayerData>("player");
            // The creds are read once the after-level menu shows, so the amount added by the
            // finish is already in them.
            int creds = player.totalGold;
            Assert.True(creds >= 1);
            // Continue moves on to level 1002 while the creds stay the same, which is the "once"
            // in the test name.
            game.Choose(0);             // continue
            game.WaitUntil(() => game.Field<Level>("currentLevel").indexNum == 1002 && game.Field<bool>("isLevelMode"), 60, "the next level");
            Assert.Equal(creds, player.totalGold);
        });
        // The profile file is read after the game has ended, to check what Continue saved.
        PlayerData saved = new PlayerData(Path.Combine(GameRun.DataPath, "winner.plr"));
        Assert.Contains(1001, saved.levelsCompleted);
        Assert.True(saved.totalGold >= 1);
        Assert.Contains(1002, saved.levelsTried);
    }

    [Fact]
    public void FinishingWithoutTheStarsLosesAndTheAfterLevelMenuChangesBallRestartsAndReturns()
    {
        GameRun.DeleteProfiles();
        // The profile starts with 7 creds, and the test then expects StartLevel to land in level
        // 2001.
        GameRun.WriteProfile("loser", 7, 2001, 1001, 1002, 53970);
        GameRun.Play(new[] { "windowed" }, game =>
        {
            StartLevel(game);
            Assert.Equal(2001, game.Field<Level>("currentLevel").indexNum);
            PlaceBallNearTheFinish(game);
            // Reaching the finish on this level sets the lost flag instead of victory.
            RollUntil(game, () => game.Field<bool>("isLostLevel"), 60, "the loss");
            ToTheAfterLevelMenu(game);
            // After a loss, the first entry of the after-level menu is blocked.
            Assert.True(GameMenu.isBlocked[0]);
            game.Choose(2);             // select ball, and back to this menu
            game.WaitMenu(GameMenu.MenuType.BallSelect);
            // In the ball select menu, entry 1 sets ball type 1 and goes back to the after-level
            // menu.
            game.Choose(1);
            game.WaitMenu(GameMenu.MenuType.AfterLevelInGame);
            Assert.Equal(1, game.Field<PlayerBall>("ball").ballType);
            game.Choose(1);             // restart: the level again, then lost again
            // Restart skips the main menu, so the test waits for a fresh, unlost level and then
            // calls PlayFromStartInfo directly.
            game.WaitUntil(() => !game.Field<bool>("isLostLevel") && !game.Field<bool>("isMenuMode"), 60, "the restart");
            PlayFromStartInfo(game);
            PlaceBallNearTheFinish(game);
            RollUntil(game, () => game.Field<bool>("isLostLevel"), 60, "the loss");
            ToTheAfterLevelMenu(game);
            game.Choose(3);             // return to menu
            game.WaitMenu(GameMenu.MenuType.Main);
        });
        PlayerData saved = new PlayerData(Path.Combine(GameRun.DataPath, "loser.plr"));
        // Two losses leave the creds at the 7 written at the start, and level 2001 is not marked
        // completed.
        Assert.Equal(7, saved.totalGold);
        Assert.DoesNotContain(2001, saved.levelsCompleted);
    }

    [Fact]
    public void EscapeOpensThePauseMenuWithLevelOptionsAndMenu()
    {
        GameRun.DeleteProfiles();
        GameRun.WriteProfile("pause", 0);
        GameRun.Play(new[] { "windowed" }, game =>
        {
            StartLevel(game);
            // Escape during a ride opens the InGame menu, and menu mode turns on.
            game.Tap(Key.Escape);
            game.WaitMenu(GameMenu.MenuType.InGame);
            Assert.True(game.Field<bool>("isMenuMode"));
            // In the pause menu, entry 0 returns to the level, 1 opens the options, 2 returns to
            // the menu and 3 ends the game.
            game.Choose(0);             // return to level
            game.WaitUntil(() => !game.Field<bool>("isMenuMode"), 10, "the level again");
            game.Tap(Key.Escape);
            game.WaitMenu(GameMenu.MenuType.InGame);
            game.Choose(1);             // options, and back to the pause menu
            game.WaitMenu(GameMenu.MenuType.Setup);
            // Entry 4 of the Setup menu leads back to the pause menu.
            game.Choose(4);
            game.WaitMenu(GameMenu.MenuType.InGame);
            game.Choose(2);             // return to menu
            // Leaving the level turns level mode off and menu mode on, and only then is the main
            // menu awaited.
            game.WaitUntil(() => game.Field<bool>("isMenuMode") && !game.Field<bool>("isLevelMode"), 30, "the menu scene");
            game.WaitMenu(GameMenu.MenuType.Main);
        });
    }

    [Fact]
    public void ExitGameInThePauseMenuEndsTheGame()
    {
        GameRun.DeleteProfiles();
        GameRun.WriteProfile("quit", 0);
        GameRun.Play(new[] { "windowed" }, game =>
        {
            StartLevel(game);
            game.Tap(Key.Escape);
            game.WaitMenu(GameMenu.MenuType.InGame);
            game.Choose(3);
            // Choosing entry 3 only needs to set GameMenu.isExit within 10 seconds.
            game.WaitUntil(() => GameMenu.isExit, 10, "the game to end");
        });
    }

    [Fact]
    public void CoursesAndLevelsAreBrowsedWithCredGatingAndTheChosenLevelStarts()
    {
        GameRun.DeleteProfiles();
        // With 3 creds, the third course is blocked, and in the second course the level after 2001
        // is blocked too.
        GameRun.WriteProfile("traveller", 3, 1001, 1001, 1002, 53970);
        GameRun.Play(new[] { "windowed" }, game =>
        {
            ToMainMenu(game);
            // Main menu entry 2 opens the course select menu, where entry 1 picks the second
            // course, "Highlands".
            game.Choose(2);
            game.WaitMenu(GameMenu.MenuType.CoarseSelect);
            Assert.Equal(new[] { "Laguna", "Highlands", "Crater" }, GameMenu.coarseNames);
            Assert.Equal(new[] { false, false, true }, new[] { GameMenu.isBlocked[0], GameMenu.isBlocked[1], GameMenu.isBlocked[2] });
            game.Choose(1);
            game.WaitMenu(GameMenu.MenuType.LevelSelect);
            Assert.Equal(new[] { 2001, 25200 }, new[] { GameMenu.availableLevels[0].indexNum, GameMenu.availableLevels[1].indexNum });
            Assert.False(GameMenu.isBlocked[0]);
            Assert.True(GameMenu.isBlocked[1]);
            game.Tap(Key.DownArrow);    // past the blocked level to Back, and up again
            game.Tap(Key.UpArrow);
            // The hover text names the 3 creds the blocked level needs; some text in GameMenu.txt
            // must match it exactly.
            game.WaitUntil(() => System.Array.Exists(GameMenu.txt, t => t.textString == "Creds needed to start: 3"), 10, "the hover text");
            // Moving the highlight over the blocked level leaves the current level at 2001.
            Assert.Equal(2001, game.Field<Level>("currentLevel").indexNum);
            game.Choose(0);
            game.WaitUntil(() => game.Field<bool>("isLevelMode") && !game.Field<bool>("isMenuMode"), 60, "the level");
            Assert.Equal(2001, game.Field<Level>("currentLevel").indexNum);
        });
    }

    [Fact]
    public void ControllerAcceleratesBoostSlowMotionMouseAndTheBrakeWork()
    {
        GameRun.DeleteProfiles();
        GameRun.WriteProfile("driver", 0);
        GameRun.Play(new[] { "windowed" }, game =>
        {
            StartLevel(game);
            PlayerBall ball = game.Field<PlayerBall>("ball");
            byte[] buttons = new byte[StandInGameControl.NumberButtons];
            // In a DirectInput button state, 0x80 marks a button as pressed; all other buttons
            // stay at zero.
            buttons[3] = 0x80;          // the controller's accelerate button
            StandInGameControl.State = new JoystickState(0, 0, 0, 0, buttons);
            game.WaitUntil(() => ball.move.speed.Length() > 20, 30, "the controller to accelerate the ball");
            // A fresh all-zero button array releases every button.
            StandInGameControl.State = new JoystickState(0, 0, 0, 0, new byte[StandInGameControl.NumberButtons]);

            int jets = ball.rollinProp.jumpJets;
            buttons = new byte[StandInGameControl.NumberButtons];
            // The button is held for three seconds of game time, which includes the landing, and
            // must still use only one jump jet.
            buttons[1] = 0x80;          // the jump button, held over the landing: one jump
            StandInGameControl.State = new JoystickState(0, 0, 0, 0, buttons);
            // The wait uses the counter's own clock, so slow frames still give three seconds of
            // play.
            float held = game.Field<Counter>("counter").timeSecs;
            game.WaitUntil(() => game.Field<Counter>("counter").timeSecs > held + 3, 20, "three seconds");
            StandInGameControl.State = new JoystickState(0, 0, 0, 0, new byte[StandInGameControl.NumberButtons]);
            Assert.Equal(jets - 1, ball.rollinProp.jumpJets);

            float energy = ball.rollinProp.energy;
            // X is held for 20 frames, and the energy must have dropped by the end.
            game.KeyDown(Key.X);        // speed boost drains energy
            game.Frames(20);
            game.KeyUp(Key.X);
            Assert.True(ball.rollinProp.energy < energy);

            // The spin vector is copied before steering, so it can be compared afterwards.
            Microsoft.DirectX.Vector3 spin = ball.move.angularVel;
            game.KeyDown(Key.RightArrow);   // steering turns the ball's spin
            game.Frames(10);
            game.KeyUp(Key.RightArrow);
            Assert.NotEqual(spin, ball.move.angularVel);

            game.KeyDown(Key.C);        // slow motion
            game.WaitUntil(() => game.Field<Counter>("counter").isTimeSlowDown, 10, "the slow motion");
            game.KeyUp(Key.C);

            MouseKeyboardHandler mouse = game.Field<MouseKeyboardHandler>("mouse");
            int x = mouse.x;
            // The mouse moves from 100 to 180 on the same row, a sideways change of 80 that the
            // handler's x must pick up.
            game.MouseMove(100, 100);   // steering reads the mouse's sideways motion
            game.Frames(2);
            game.MouseMove(180, 100);
            game.WaitUntil(() => mouse.x != x, 10, "the mouse motion");

            game.KeyDown(Key.Space);    // brake
            // The ball counts as stopped once its speed is below 5, coming down from above 20.
            game.WaitUntil(() => ball.move.speed.Length() < 5, 30, "the brake to stop the ball");
            game.KeyUp(Key.Space);

            // The mouse button is pressed at the mouse's last position, so no further sideways
            // motion is added.
            game.MouseDown(180, 100);   // the mouse's first button accelerates
            game.WaitUntil(() => ball.move.speed.Length() > 20, 30, "the mouse button to accelerate the ball");
            game.MouseUp(180, 100);
        });
    }

    [Fact]
    public void EruptionLevelRaisesTheLavaAsTheRideGoesOn()
    {
        GameRun.DeleteProfiles();
        // The profile holds 6 creds and expects StartLevel to land in level 87804.
        GameRun.WriteProfile("escape", 6, 87804, 1001, 1002, 53970, 2001, 25200, 3001);
        GameRun.Play(new[] { "windowed" }, game =>
        {
            StartLevel(game);
            Assert.Equal(87804, game.Field<Level>("currentLevel").indexNum);
            LavaMap lava = game.Field<LavaMap>("lava");
            float start = lava.wantedLavaFraction;
            // On this level the wanted lava fraction grows by itself, by more than 0.01 within ten
            // seconds.
            game.WaitUntil(() => lava.wantedLavaFraction > start + 0.01f, 10, "the lava to rise");
        });
    }

    [Fact]
    public void RacingBallShiftsGearsJumpsAndALostBallRespawnsOnTheTrack()
    {
        GameRun.DeleteProfiles();
        GameRun.WriteProfile("racer", 12);
        GameRun.Play(new[] { "windowed" }, game =>
        {
            ToMainMenu(game);
            game.Choose(1);
            game.WaitMenu(GameMenu.MenuType.BallSelect);
            // Ball select entry 2 picks the racing ball, which has two gears, and returns to the
            // main menu.
            game.Choose(2);             // Racing, two gears
            game.WaitMenu(GameMenu.MenuType.Main);
            PlayFromMainMenu(game);
            Counter counter = game.Field<Counter>("counter");

            PlayerBall ball = game.Field<PlayerBall>("ball");
            // S shifts up: a second S stays at gear 1 because gear 1 is the top of two gears, and
            // A shifts back to 0.
            game.Tap(Key.S);
            Assert.Equal(1, ball.move.gear);
            game.Tap(Key.S);
            Assert.Equal(1, ball.move.gear);
            game.Tap(Key.A);
            Assert.Equal(0, ball.move.gear);
            game.WaitUntil(() => ball.ride.isOnSurface, 10, "the ball on the track");
            // The height is read once the ball is on the track, so the jump is measured from the
            // surface.
            float ground = ball.move.position.Y;
            game.KeyDown(Key.Z);
            game.WaitUntil(() => ball.move.position.Y > ground + 1, 5, "the jump");
            game.KeyUp(Key.Z);

            // off the track, down on the ground: the ball is lost and comes back at a checkpoint
            game.OnGameThread(() => ball.move.position = ball.move.position + new Microsoft.DirectX.Vector3(400, 0, 0));
            // Moving the ball 400 units along X puts it off the track. The losing flag must rise
            // and then clear, with the ball back on a surface.
            game.WaitUntil(() => counter.isLosingBall, 20, "the ball to be lost");
            game.WaitUntil(() => !counter.isLosingBall && ball.ride.isOnSurface, 30, "the respawn");
        });
    }

    [Fact]
    public void CountdownLevelClockRunsDownFromItsStart()
    {
        GameRun.DeleteProfiles();
        GameRun.WriteProfile("clock", 1, 1002, 1001);
        GameRun.Play(new[] { "windowed" }, game =>
        {
            StartLevel(game);
            Level level = game.Field<Level>("currentLevel");
            Assert.True(level.isCountDown);
            PlayerBall ball = game.Field<PlayerBall>("ball");
            float time = ball.rollinProp.levelTime;
            // The clock starts at most at the level's timer start and less than 30 seconds below
            // it, so the countdown has only just begun.
            Assert.True(time <= level.timerStart && time > level.timerStart - 30);
            // The clock must drop by more than half a second within ten seconds.
            game.WaitUntil(() => ball.rollinProp.levelTime < time - 0.5f, 10, "the clock to run down");
        });
    }

    [Fact]
    public void LavaJumpLevelRaisesTheLavaAfterThirtySeconds()
    {
        GameRun.DeleteProfiles();
        // The profile holds 4 creds and expects StartLevel to land in level 25200.
        GameRun.WriteProfile("jumper", 4, 25200, 1001, 1002, 53970, 2001);
        GameRun.Play(new[] { "windowed" }, game =>
        {
            StartLevel(game);
            Assert.Equal(25200, game.Field<Level>("currentLevel").indexNum);
            LavaMap lava = game.Field<LavaMap>("lava");
            float start = lava.wantedLavaFraction;
            // The first lava raise event must come within 60 seconds and lift the wanted fraction
            // by at least 0.1.
            game.WaitUntil(() => lava.lavaRaiseEventNr == 1, 60, "the first lava jump");
            Assert.True(lava.wantedLavaFraction >= start + 0.1f);
        });
    }

    [Fact]
    public void BallFallingOffTheTrackIntoTheSeaSplashesAndRollsInWater()
    {
        GameRun.DeleteProfiles();
        GameRun.WriteProfile("swimmer", 1, 1002, 1001);
        GameRun.Play(new[] { "windowed" }, game =>
        {
            StartLevel(game);
            Coaster coaster = game.Field<Coaster>("coaster");
            GroundMap ground = game.Field<GroundMap>("groundMap");
            PlayerBall ball = game.Field<PlayerBall>("ball");
            // this level's track ends skimming the sea: push the ball off its side there
            int overSea = System.Array.FindIndex(coaster.segments, s => s.pos.Y < GameSetup.waterHeight + 20 && ground.Height(s.pos.X + 400, s.pos.Z) < GameSetup.waterHeight);
            Assert.True(overSea > 0);
            PlaceBallAtSegment(game, overSea);
            // The ball is moved by the same 400 units along X that the ground check used, so it
            // lands over the sea.
            game.OnGameThread(() => ball.move.position = ball.move.position + new Microsoft.DirectX.Vector3(400, 0, 0));
            game.WaitUntil(() => ball.move.isInWater, 20, "the ball in the water");
            // Either water sound is enough, since the ball may be rolling on the water or under
            // it.
            game.WaitUntil(() => SoundHandler.IsPlaying(SoundHandler.SoundType.rollingInWater) || SoundHandler.IsPlaying(SoundHandler.SoundType.underwaterAmbient), 10, "the water sounds");
        });
    }

    [Fact]
    public void LapsLevelCountsEachRoundGivesTimeRunsTheClockOnAndWinsAfterTheLastLap()
    {
        GameRun.DeleteProfiles();
        GameRun.WriteProfile("lapper", 2, 53970, 1001, 1002);
        GameRun.Play(new[] { "windowed" }, game =>
        {
            StartLevel(game);
            Level level = game.Field<Level>("currentLevel");
            Assert.Equal(3, level.laps);
            Coaster coaster = game.Field<Coaster>("coaster");
            PlayerBall ball = game.Field<PlayerBall>("ball");
            Counter counter = game.Field<Counter>("counter");
            // Only two laps are ridden in the loop; the third lap, the last of three, is ridden
            // after it and wins.
            for (int lap = 1; lap <= 2; lap++)
            {
                // the ring's last segments lead on to its first: crossing there counts a lap
                PlaceBallNearTheFinish(game);
                // The level time and the message pointer are read before each lap, so the lap's
                // time award and its message can be checked.
                float time = ball.rollinProp.levelTime;
                int messages = counter.pickUpArrayPointer;
                RollUntil(game, () => level.lapCount == lap, 30, "lap " + lap);
                Assert.False(game.Field<bool>("isVictory"));
                // A lap adds at least awardTimeEachLap to the level time, on top of any time that
                // passed while riding.
                Assert.True(ball.rollinProp.levelTime >= time + level.awardTimeEachLap);
                Assert.NotEqual(messages, counter.pickUpArrayPointer);
                // The HUD shows the lap being ridden next, which is one more than the laps
                // counted.
                game.WaitUntil(() => GameRun.Field<TextObject>(counter, "textLaps1").textString == (lap + 1).ToString(), 5, "the lap on the HUD");
            }
            // this level's day clock runs on by an hour a lap, past the one hour other levels get
            game.WaitUntil(() => game.Field<float>("levelTimeHour") > level.timeHour + level.timeMinute / 60f + 2, 5, "the clock past two hours");
            PlaceBallNearTheFinish(game);
            RollUntil(game, () => game.Field<bool>("isVictory"), 30, "the victory");
            // The victory comes at the third lap, so the lap count ends at 3.
            Assert.Equal(3, level.lapCount);
        });
    }

    [Fact]
    public void BallReachingAPickUpTakesItShowsItsMessageAndWarmerAndColderMoveTheLava()
    {
        GameRun.DeleteProfiles();
        GameRun.WriteProfile("stoker", 4, 25200, 1001, 1002, 53970, 2001);
        GameRun.Play(new[] { "windowed" }, game =>
        {
            StartLevel(game);
            PowerUp[] powerUps = game.Field<PowerUp[]>("powerUps");
            LavaMap lava = game.Field<LavaMap>("lava");
            PlayerBall ball = game.Field<PlayerBall>("ball");
            Counter counter = game.Field<Counter>("counter");
            // Both lava power-ups are taken in turn. WARMER must raise the wanted lava fraction
            // above the fraction read before it, and COLDER must lower it.
            foreach (string name in new[] { "WARMER", "COLDER" })
            {
                // this level draws only the lava power-ups
                PowerUp target = System.Array.Find(powerUps, p => p.isAlive && p.name == name);
                Assert.NotNull(target);
                float fraction = lava.lavaFraction;
                int messages = counter.pickUpArrayPointer;
                game.OnGameThread(() =>
                {
                    // The previous position is set one unit back along Z, so the ball's last step
                    // ends right on the power-up.
                    ball.move.lastPosition = target.position + new Microsoft.DirectX.Vector3(0, 0, -1);
                    ball.move.position = target.position;
                });
                // Taking the power-up clears its alive flag, and the message pointer must have
                // moved too.
                game.WaitUntil(() => !target.isAlive, 10, name);
                Assert.NotEqual(messages, counter.pickUpArrayPointer);
                if (name == "WARMER") Assert.True(lava.wantedLavaFraction > fraction);
                else Assert.True(lava.wantedLavaFraction < fraction);
            }
        });
    }
}
