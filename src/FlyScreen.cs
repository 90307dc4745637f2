/*
 * Runs the animated end-of-level screen: the camera orbits the player's ball while a staged tally
 * of the level, time and pick-up awards plays out, followed by a records page and a level-info
 * page. All state is held in static fields shared by the update, render and continue methods.
 * InitGraphics must run before any render or update call, because it creates the text objects
 * those calls use, and InitFlyScreen resets the tally before each showing. Each frame
 * UpdateVictoryLostScreen advances counters and moves the camera, and RenderVictoryLostScreen
 * draws from the same counters. Once the tally reaches Done, CheckForContinue reports a key,
 * joystick or mouse press.
 */
using System;
using Microsoft.DirectX;
using Microsoft.DirectX.DirectInput;
using Microsoft.DirectX.Direct3D;
using Device = Microsoft.DirectX.Direct3D.Device;

namespace RollinCoaster
{
    /// <summary>
    /// Currently everything is hardcoded
    /// </summary>
    public static class FlyScreen
    {
        /// <summary>
        /// Fade-out timer for the current page. While it is above zero, UpdateVictoryLostScreen
        /// lowers it by 2 per second, and DrawTitleItems grows and fades the score rows. When it
        /// drops below 0.001 the page advances from Score to RecordTime, or from RecordTime to
        /// LevelInfo.
        /// </summary>
        public static float removeTextCounter = 0f;

        /// <summary>
        /// Fade-in timer for the RecordTime and LevelInfo pages. It is set to 1 on entering either
        /// page and counts down to 0, while the text shrinks into place and its alpha rises as 1
        /// minus this value.
        /// </summary>
        public static float placeinTextCounter;

        /// <summary>
        /// Which page is showing. It moves Score, RecordTime, LevelInfo in that order, driven by
        /// removeTextCounter running out.
        /// </summary>
        public static ScreenType screenType = ScreenType.Score;

        /// <summary>
        /// Horizontal angle of the camera's look vector when the screen starts. The orbit in
        /// UpdateVictoryLostScreen adds its own turn to this angle so the orbit begins from where
        /// the camera was facing.
        /// </summary>
        public static float startCameraAngle;

        /// <summary>
        /// Advances the tally to the next Title each time it passes 1. It grows at a quarter of dt,
        /// so a title lasts about four seconds unless an early advance resets it to 0.
        /// </summary>
        public static float itemCount = 0;

        /// <summary>
        /// Advances currentScoreTitle one step each time it passes 1, that is about once a second.
        /// It keeps its fractional remainder by subtracting 1 instead of resetting.
        /// </summary>
        public static float itemDisplayCounter = 0;

        /// <summary>
        /// Zoom and fade progress of the item just revealed, from 0 to 1 in 0.7 s. Sizes blend from
        /// 1 down to 0.1 as it rises, and it doubles as that item's alpha.
        /// </summary>
        public static float itemZoomCounter = 0;

        /// <summary>
        /// Tally stage. Code compares and increments its integer value, so the order of the Title
        /// members is the order in which the tally plays.
        /// </summary>
        public static Title currentTitle = Title.Title;

        /// <summary>
        /// Sub-stage within the current Title: label, then result, then score, then done. Done is
        /// where that title's gold is added to the player.
        /// </summary>
        public static ScoreTitle currentScoreTitle = ScoreTitle.start;

        /// <summary>
        /// Camera targets recomputed each frame by UpdateVictoryLostScreen and consumed by
        /// UpdateScreen through camera.Fly.
        /// </summary>
        public static Vector3 flyToPos;

        public static Vector3 flyToLook;

        public static Vector3 flyToRight;

        public static Vector3 flyDir0;

        /// <summary>
        /// Seconds since the orbit started. It drives the orbit's growing radius, height and turn
        /// angle.
        /// </summary>
        public static float flyDir0Time;

        /// <summary>
        /// Phase of the pulsing continue prompt, wrapped to the range 0 to 1.
        /// </summary>
        public static float textColorTime = 0;

        public static string info0String ; 
        public static string info1String ; 

        /// <summary>
        /// Member order is relied on. Update code steps with (int)+1, and render code tests
        /// (int)currentTitle &gt;= 7 to mean Done, so inserting or reordering members changes the
        /// tally.
        /// </summary>
        public enum Title
        {
            Title,
            Level,
            GoldTime,
            GoldStars,
            LevelUnlocked,
            BallUnlocked,
            MiscUnlocked,
            Done
        }

        /// <summary>
        /// Order matters for the same reason: currentScoreTitle is advanced by casting to int and
        /// adding 1, and rows compare it with &gt; to decide what is already revealed.
        /// </summary>
        public enum ScoreTitle
        {
            start,
            result,
            score,
            done
        }

        // texts in the score screen
        public static TextObject textLevel;
        public static TextObject textLevelResult;
        public static TextObject textLevelScore;
        public static TextObject textTime;
        public static TextObject textTimeResult;
        public static TextObject textTimeScore;
        public static TextObject textStars;
        public static TextObject textStarsResult;
        public static TextObject textStarsScore;

        public static TextObject textLevelUnlocked;
        public static TextObject textBallUnlocked;
        public static TextObject textMiscUnlocked;

        public static TextObject textTotalGold;

        public static TextObject textPressReturn;
        public static TextObject textNextLevel;

        public static TextObject textRecordTime0;
        public static TextObject textRecordTime1;
        public static TextObject textRecordTime2;
        public static TextObject textRecordRPMmax;
        public static TextObject textRecordRPMMean;
        public static TextObject textRecordSpeedMax;
        public static TextObject textRecordSpeedMean;

        /// <summary>
        /// Pages of the screen, entered in the order Score, RecordTime, LevelInfo by
        /// UpdateVictoryLostScreen.
        /// </summary>
        public enum ScreenType
        {
            Score,
            RecordTime,
            LevelInfo,
            Quiting
        };


        public static Sprite sprite;

        public static string levelCompletedLostString;

        /// <summary>
        /// Resets the tally so the next showing starts on the Score page at Title.Title with zeroed
        /// timers. It leaves flyDir0Set alone; CheckForContinue clears that flag, so the orbit
        /// start is recaptured on the next showing.
        /// </summary>
        public static void InitFlyScreen()
        {
            removeTextCounter = 0;

            screenType = ScreenType.Score;

            currentTitle = Title.Title;

            currentScoreTitle = ScoreTitle.start;

            itemCount = 0;

            itemDisplayCounter = 0;

            itemZoomCounter = 0;
        }

        /// <summary>
        /// Creates every text object the screen draws and sets the labels that never change. The
        /// dynamic texts are filled in later through SetText. It must run before any render or
        /// update, or the first call will dereference a null TextObject.
        /// </summary>
        public static void InitGraphics(Device device)
        {
            textLevel = TextObject.CreateTextObject(device, 10);
            textLevel.SetText("Level:");
            textLevelResult = TextObject.CreateTextObject(device, 15);
            textLevelScore = TextObject.CreateTextObject(device, 15);
            textTime = TextObject.CreateTextObject(device, 17);
            textTime.SetText("Time award:");
            textTimeResult = TextObject.CreateTextObject(device, 10);
            textTimeScore = TextObject.CreateTextObject(device, 15);
            textStars = TextObject.CreateTextObject(device, 16);
            textStars.SetText("Pick-up award:");
            textStarsResult = TextObject.CreateTextObject(device, 10);
            textStarsScore = TextObject.CreateTextObject(device, 15);
            textLevelUnlocked = TextObject.CreateTextObject(device, 20);
            textBallUnlocked = TextObject.CreateTextObject(device, 20);
            textMiscUnlocked = TextObject.CreateTextObject(device, 20);
            textTotalGold = TextObject.CreateTextObject(device, 20);
            textPressReturn = TextObject.CreateTextObject(device, 37);
            textPressReturn.SetText("Press any key or button to continue");
            textPressReturn.SetSize(0.08f);
            textNextLevel = TextObject.CreateTextObject(device, 40);
            textRecordTime0 = TextObject.CreateTextObject(device, 40);
            textRecordTime1 = TextObject.CreateTextObject(device, 40);
            textRecordTime2 = TextObject.CreateTextObject(device, 40);
            textRecordRPMmax = TextObject.CreateTextObject(device, 80);
            textRecordRPMMean = TextObject.CreateTextObject(device, 80);
            textRecordSpeedMax = TextObject.CreateTextObject(device, 80);
            textRecordSpeedMean = TextObject.CreateTextObject(device, 80);

            // The sprite is reused across calls, and rebuilt only when it has never been made or
            // has been disposed.
            if (sprite == null)
                sprite = new Sprite(device);
            else if (sprite.Disposed)
                sprite = new Sprite(device);

            textColorTime = 0f;
        }

        /// <summary>
        /// Draws the pulsing prompt centred horizontally along the bottom edge, advancing its phase
        /// by the frame time.
        /// </summary>
        public static void RenderContinueText(Device device, Camera camera, LightProperties light, Counter counter)
        {
            textColorTime += counter.dt;
            if (textColorTime > 1f)
                textColorTime = 0f;
            // Triangle wave from white to black and back. A phase of 0 gives 1 (white), 0.5 gives
            // 0 (black), and 0.75 gives 0.5 (mid grey), so the text dims and brightens once per
            // second.
            float colorValue = Math.Abs(textColorTime - 0.5f) * 2f;
            ColorValue cV = new ColorValue(colorValue, colorValue, colorValue, 1f);
            System.Drawing.Color col = System.Drawing.Color.FromArgb(cV.ToArgb());
            textPressReturn.DrawText((1f - textPressReturn.sizeX) / 2f, 1f - textPressReturn.sizeY, col, 0.05f, false, camera, light, counter, device);
        }

        /// <summary>
        /// Draws the page chosen by screenType. On the Score page it adds the total-gold line once
        /// no fade is running, and it shows the continue prompt once the tally is Done.
        /// </summary>
        public static void RenderVictoryLostScreen(Level level, Score scoreObj, Counter counter, LightProperties light,
            Camera camera, Device device)
        {
            // Top of the first score row. DrawTitleItems advances it by each drawn row's height
            // plus 0.05 so the rows stack downward.
            float y = 0.2f;
            float minSize = 0.1f;
            float maxSize = 1f;
            float size = maxSize * (1 - itemZoomCounter) + minSize * itemZoomCounter;
            System.Drawing.Color color = CommonTasks.ColorFromRGBA(255, 0, 0, 255);

            if (screenType == ScreenType.Score)
            {
                DrawTitleItems(ref y, Title.Level, textLevel, textLevelResult,
                    scoreObj.isLevelCompleted, textLevelScore,
                    scoreObj, camera, light, counter, device);
                // The time and pick-up rows appear only when the level defines a gold target for
                // them, and their score text is coloured gold before drawing.
                if (level.timeToBeatGold > 0f)
                {
                    textTimeScore.SetColor(System.Drawing.Color.Gold);
                    DrawTitleItems(ref y, Title.GoldTime, textTime, textTimeResult,
                        scoreObj.isCurrentGoldTimeGoldAward, textTimeScore, scoreObj, camera, light, counter, device);
                }
                if (level.starsPickedGoldScore > 0)
                {
                    textStarsScore.SetColor(System.Drawing.Color.Gold);
                    DrawTitleItems(ref y, Title.GoldStars, textStars, textStarsResult,
                        scoreObj.isCurrentCollectedGoldAward, textStarsScore, scoreObj, camera, light, counter, device);
                }
            }
            else if (screenType == ScreenType.LevelInfo)
            {
                // Fade-in drops 2 per second, so it lasts about half a second. The 0.001 floor
                // stops it from decaying forever on tiny values.
                if (placeinTextCounter > 0.001f)
                {
                    placeinTextCounter -= counter.dt * 2f;
                    if (placeinTextCounter < 0)
                        placeinTextCounter = 0f;
                    // Alpha rises from 0 to 1 as the text shrinks into place.
                    System.Drawing.Color colorTmp = CommonTasks.ColorFromRGBA(1f, 1f, 1f, 1f - placeinTextCounter);
                    // Text scale goes from 0.4 at counter 1 down to 0.1 at counter 0, and stays
                    // centred because x is derived from the updated sizeX.
                    textNextLevel.SetSize(0.1f + placeinTextCounter * 0.3f);
                    textNextLevel.DrawText((1f - textNextLevel.sizeX) / 2f, 0.05f, colorTmp, 0.1f + placeinTextCounter, false,
                        camera, light, counter, device);
                }
                else
                {
                    textNextLevel.DrawText((1f - textNextLevel.sizeX) / 2f, 0.05f, System.Drawing.Color.White, 0.1f, false, camera, light, counter, device);
                }
            }
            else if (screenType == ScreenType.RecordTime)
            {
                // Slower fade-in at 1.5 per second, about two thirds of a second. The rows sit 0.1
                // apart vertically from 0.1 to 0.7.
                if (placeinTextCounter > 0.001f)
                {
                    placeinTextCounter -= counter.dt * 1.5f;
                    if (placeinTextCounter < 0)
                        placeinTextCounter = 0f;
                    System.Drawing.Color colorTmp = CommonTasks.ColorFromRGBA(1f, 1f, 1f, 1f - placeinTextCounter);
                    // The headline row settles at 0.08 and the rest at 0.05, each starting 0.3
                    // larger. At counter 1 the headline is 0.38 and the others 0.35.
                    textRecordTime0.SetSize(0.08f + placeinTextCounter * 0.3f);
                    textRecordTime0.DrawText((1f - textRecordTime0.sizeX) / 2f, 0.1f, colorTmp, 0.08f + placeinTextCounter, false,
                        camera, light, counter, device);
                    textRecordTime1.SetSize(0.05f + placeinTextCounter * 0.3f);
                    textRecordTime1.DrawText((1f - textRecordTime1.sizeX) / 2f, 0.2f, colorTmp, 0.05f + placeinTextCounter, false,
                        camera, light, counter, device);
                    textRecordTime2.SetSize(0.05f + placeinTextCounter * 0.3f);
                    textRecordTime2.DrawText((1f - textRecordTime2.sizeX) / 2f, 0.3f, colorTmp, 0.05f + placeinTextCounter, false,
                        camera, light, counter, device);
                    textRecordRPMmax.SetSize(0.05f + placeinTextCounter * 0.3f);
                    textRecordRPMmax.DrawText((1f - textRecordRPMmax.sizeX) / 2f, 0.4f, colorTmp, 0.05f + placeinTextCounter, false,
                        camera, light, counter, device);
                    textRecordRPMMean.SetSize(0.05f + placeinTextCounter * 0.3f);
                    textRecordRPMMean.DrawText((1f - textRecordRPMMean.sizeX) / 2f, 0.5f, colorTmp, 0.05f + placeinTextCounter, false,
                        camera, light, counter, device);
                    textRecordSpeedMax.SetSize(0.05f + placeinTextCounter * 0.3f);
                    textRecordSpeedMax.DrawText((1f - textRecordSpeedMax.sizeX) / 2f, 0.6f, colorTmp, 0.05f + placeinTextCounter, false,
                        camera, light, counter, device);
                    textRecordSpeedMean.SetSize(0.05f + placeinTextCounter * 0.3f);
                    textRecordSpeedMean.DrawText((1f - textRecordSpeedMean.sizeX) / 2f, 0.7f, colorTmp, 0.05f + placeinTextCounter, false,
                        camera, light, counter, device);
                }
                else
                {
                    // Settled state, drawn at the final sizes in plain white once the fade-in has
                    // finished.
                    textRecordTime0.DrawText((1f - textRecordTime0.sizeX) / 2f, 0.1f, System.Drawing.Color.White, 0.08f, false, camera, light, counter, device);
                    textRecordTime1.DrawText((1f - textRecordTime1.sizeX) / 2f, 0.2f, System.Drawing.Color.White, 0.05f, false, camera, light, counter, device);
                    textRecordTime2.DrawText((1f - textRecordTime2.sizeX) / 2f, 0.3f, System.Drawing.Color.White, 0.05f, false, camera, light, counter, device);
                    textRecordRPMmax.DrawText((1f - textRecordRPMmax.sizeX) / 2f, 0.4f, System.Drawing.Color.White, 0.05f, false, camera, light, counter, device);
                    textRecordRPMMean.DrawText((1f - textRecordRPMMean.sizeX) / 2f, 0.5f, System.Drawing.Color.White, 0.05f, false, camera, light, counter, device);
                    textRecordSpeedMax.DrawText((1f - textRecordSpeedMax.sizeX) / 2f, 0.6f, System.Drawing.Color.White, 0.05f, false, camera, light, counter, device);
                    textRecordSpeedMean.DrawText((1f - textRecordSpeedMean.sizeX) / 2f, 0.7f, System.Drawing.Color.White, 0.05f, false, camera, light, counter, device);
                }
            }

            // Total gold shows on the Score page only while no fade-out is running, so it
            // disappears as soon as removeTextCounter is set.
            if (removeTextCounter <= 0f & screenType == ScreenType.Score)
            {
                textTotalGold.DrawText((1f - textTotalGold.sizeX) / 2f, 0.8f, System.Drawing.Color.Gold, 0.1f, false, camera, light, counter, device);
            }

            // The prompt appears only after the tally reaches Done (index 7), any fade-out has
            // ended, no level quit is pending, and the page is not LevelInfo.
            if ((int)currentTitle >= 7 & removeTextCounter <= 0.001f & counter.quitLevelIn <= 0.001f & screenType != ScreenType.LevelInfo)
            {
                RenderContinueText(device, camera, light, counter);
            }
        }


        /// <summary>
        /// Based on which title is excecuted we acts upon the drawing
        /// </summary>
        /// <param name="y"></param>
        /// <param name="title"></param>
        /// <param name="textObj0"></param>
        /// <param name="textObj1"></param>
        /// <param name="isGreen"></param>
        /// <param name="textObj2"></param>
        /// <param name="scoreObj"></param>
        /// <param name="camera"></param>
        /// <param name="light"></param>
        /// <param name="counter"></param>
        /// <param name="device"></param>
        public static void DrawTitleItems(ref float y, Title title, TextObject textObj0, TextObject textObj1, bool isGreen,
            TextObject textObj2, Score scoreObj,
            Camera camera, LightProperties light, Counter counter, Device device)
        {
            // Draws one row of three columns centred at x 0.2, 0.5 and 0.8: label, result and
            // score. The item currently being revealed zooms in at large size, and items already
            // revealed sit at minSize. The row only draws, and y only advances, once currentTitle
            // has reached this title.
            float x0 = 0.2f;
            float x1 = 0.5f;
            float x2 = 0.8f;
            float minSize = 0.1f;
            float maxSize = 1f;
            // Zoom size of the item being revealed. It blends from 1 down to 0.1 as
            // itemZoomCounter goes 0 to 1; at 0.5 it is 0.55. It is computed before minSize is
            // adjusted below, so the zoom always ends at 0.1.
            float size = maxSize * (1 - itemZoomCounter) + minSize * itemZoomCounter;
            System.Drawing.Color color = CommonTasks.ColorFromRGBA(255, 0, 0, 255);
            float transparent = 1f;

            // During the fade-out, revealed items grow and vanish. With removeTextCounter at 3,
            // minSize is 0.1 and alpha is 1; at 2.25 they are 0.35 and 0.5; at 1.5 or below,
            // minSize is 0.6 and alpha is 0.
            if (removeTextCounter > 0f)
            {
                minSize += (3f - removeTextCounter) / 3f;
                transparent = Math.Max(0f, (removeTextCounter - 1.5f) / 1.5f);
            }


            // Each column follows the same rule. It zooms in when its sub-stage is the current one
            // on this title, and it shows settled once the tally has moved past it, either to a
            // later title or to a later sub-stage.
            if ((int)currentTitle >= (int)title)
            {
                // start
                if (currentScoreTitle == ScoreTitle.start & currentTitle == title)
                {
                    // Labels are red, fading in with the zoom progress.
                    color = CommonTasks.ColorFromRGBA(1f, 0, 0, itemZoomCounter);
                    textObj0.SetSize(size);
                    textObj0.DrawText(x0 - textObj0.sizeX / 2f, y - textObj0.sizeY / 2f + minSize / 2f, color, size,
                        false, camera, light, counter, device);
                }
                else if ((int)currentTitle > (int)title | (int)currentScoreTitle > (int)ScoreTitle.start)
                {


                    // The settled label shares the fade-out transparency, so every revealed item
                    // disappears together.
                    color = CommonTasks.ColorFromRGBA(1f, 0, 0, transparent);
                    textObj0.SetSize(minSize);
                    textObj0.DrawText(x0 - textObj0.sizeX / 2f, y - textObj0.sizeY / 2f + minSize / 2f, color, minSize,
                        false, camera, light, counter, device);
                }


                // result
                if (currentScoreTitle == ScoreTitle.result & currentTitle == title)
                {
                    // The result column is green when the award was earned and red otherwise,
                    // taken from the flag the caller passes in.
                    if (isGreen)
                        color = CommonTasks.ColorFromRGBA(0f, 1f, 0f, itemZoomCounter);
                    else
                        color = CommonTasks.ColorFromRGBA(1f, 0f, 0f, itemZoomCounter);
                    textObj1.SetSize(size);
                    textObj1.DrawText(x1 - textObj1.sizeX / 2f, y - textObj1.sizeY / 2f + minSize / 2f, color, size,
                        false, camera, light, counter, device);
                }
                else if ((int)currentTitle > (int)title | currentScoreTitle > ScoreTitle.result)
                {
                    if (isGreen)
                        color = CommonTasks.ColorFromRGBA(0f, 1f, 0f, transparent);
                    else
                        color = CommonTasks.ColorFromRGBA(1f, 0f, 0f, transparent);
                    textObj1.SetSize(minSize);
                    textObj1.DrawText(x1 - textObj1.sizeX / 2f, y - textObj1.sizeY / 2f + minSize / 2f, color, minSize,
                        false, camera, light, counter, device);
                }

                // score
                if (currentScoreTitle == ScoreTitle.score & currentTitle == title)
                {
                    // The score text keeps its own colour, set to gold by the caller for the time
                    // and pick-up rows, and only its alpha is overwritten with the zoom progress.
                    color = CommonTasks.ColorFromRGBA(1f, 0.85f, 0f, itemZoomCounter);
                    textObj2.SetSize(size);
                    textObj2.color.Alpha = itemZoomCounter;
                    textObj2.DrawText(x2 - textObj2.sizeX / 2f, y - textObj2.sizeY / 2f + minSize / 2f, textObj2.color, size,
                        false, camera, light, counter, device);
                }
                else if ((int)currentTitle > (int)title | currentScoreTitle > ScoreTitle.score)
                {
                    // For the settled score, the fade-out transparency goes into the text's own
                    // colour alpha.
                    color = CommonTasks.ColorFromRGBA(1f, 0.85f, 0f, transparent);
                    textObj2.color.Alpha = transparent;
                    textObj2.SetSize(minSize);
                    textObj2.DrawText(x2 - textObj2.sizeX / 2f, y - textObj2.sizeY / 2f + minSize / 2f, textObj2.color, minSize,
                        false, camera, light, counter, device);
                }

                // Row spacing uses the label's height after SetSize, so rows spread apart as
                // minSize grows during the fade-out.
                y += textObj0.sizeY + 0.05f;
            }
        }

        /// <summary>
        /// Eases the camera toward the current fly targets with rate 3, keeps it at least 5 units
        /// above the lava under it, then rebuilds the view matrix.
        /// </summary>
        public static void UpdateScreen(Camera camera, Counter counter, LavaMap lava, Level currentLevel)
        {
            camera.Fly(flyToPos, flyToLook, flyToRight, 3f, counter.dt);
            // Clamping happens after the fly step, so the camera never ends a frame below the
            // surface even if the target path dips.
            float lavaHeight = lava.Height(currentLevel, camera.pos.X, camera.pos.Z) + 5f;
            if (lavaHeight >= camera.pos.Y)
                camera.pos.Y = lavaHeight;
            camera.BuildView();
        }


        /// <summary>
        /// Per-frame update for the screen. It moves the camera on an expanding orbit around the
        /// ball, runs the fade-out page transitions, refreshes the total-gold text, and steps the
        /// score tally with its sounds and gold payouts.
        /// </summary>
        public static void UpdateVictoryLostScreen(PlayerBall ball, Camera camera, Counter counter, Score scoreObj,
            Level currentLevel, JoystickHandler joystick, MouseKeyboardHandler mouse, PlayerData player, LavaMap lava)
        {
            float timeTransition = 4f;
            // On the first frame of a showing, record the camera's heading and restart the orbit
            // clock. CheckForContinue clears the flag so the next showing captures afresh.
            if (!flyDir0Set)
            {
                flyDir0Set = true;
                flyDir0 = camera.look;
                flyDir0Time = 0;
                startCameraAngle = FMath.AtanFull(camera.look.X, camera.look.Z);
            }

            // Orbit target around the ball. The radius is (1 + t/10) times dist.Z, the height
            // above the ball is (1 + t/2) times dist.Y, and the angle is startCameraAngle + 0.1t.
            // At t = 10 the radius doubles, the height is six times dist.Y, and the camera has
            // turned one radian.
            Vector3 flyToPos1 = new Vector3(
                ball.move.position.X + (1f + flyDir0Time / 10f) * camera.dist.Z * FMath.Cos(
                flyDir0Time * 0.1f + startCameraAngle), ball.move.position.Y + (1f + flyDir0Time / 2f) * camera.dist.Y,
                ball.move.position.Z + (1f + flyDir0Time / 10f) * camera.dist.Z * FMath.Sin(
                flyDir0Time * 0.1f + startCameraAngle));

            if (flyDir0Time < timeTransition)
            {
                flyToPos = flyToPos1;
            }
            else
                flyToPos = flyToPos1;

            // The target is held at least 10 units above the lava, twice the margin UpdateScreen
            // applies to the camera itself.
            float lavaHeight = lava.Height(currentLevel, flyToPos.X, flyToPos.Z) + 10f;
            if (lavaHeight >= flyToPos.Y)
                flyToPos.Y = lavaHeight;


            // Look direction runs from the camera's current position, not from the target, to the
            // ball, so the view stays on the ball while the camera is still travelling.
            flyToLook = -camera.pos + ball.move.position;
            flyToLook.Normalize();
            // Right vector is up crossed with look, normalised. It becomes degenerate if the look
            // points straight up or down.
            flyToRight = Vector3.Cross(FMath.Up(), flyToLook);
            flyToRight.Normalize();
            // Applies the targets just computed in this frame.
            UpdateScreen(camera, counter, lava, currentLevel);


            // The orbit clock advances after the camera update, so the first frame uses t = 0.
            flyDir0Time += counter.dt;

            // Fade-out countdown at 2 per second; starting from 3 it lasts 1.5 s. On reaching zero
            // it switches page and restarts the fade-in for the new page.
            if (removeTextCounter > 0.001f)
            {
                removeTextCounter -= counter.dt * 2f;
                if (removeTextCounter < 0.001f)
                {
                    removeTextCounter = 0f;

                    // Entering LevelInfo also sets up the after-level menu, passing whether the
                    // level was completed.
                    if (screenType == ScreenType.RecordTime)
                    {
                        screenType = ScreenType.LevelInfo;
                        placeinTextCounter = 1f;
                        GameMenu.SetupAfterLevelInGameMenu(scoreObj.isLevelCompleted);
                    }
                    else if (screenType == ScreenType.Score)
                    {
                        screenType = ScreenType.RecordTime;
                        placeinTextCounter = 1f;
                    }
                }
            }


            // Rebuilt every frame so it reflects gold added by the tally below.
            textTotalGold.SetText("Total creds: " + player.totalGold);

            // The tally runs only on the Score page and stops at Done. Timers are frame-time
            // based, so the pace does not depend on frame rate.
            if (currentTitle != Title.Done & screenType == ScreenType.Score)
            {
                // Three clocks run at once: sub-stage every second, zoom over 0.7 s, title every
                // four seconds. For a typical title the label appears, the result follows at about
                // 1 s, the score at 2 s, and the payout at 3 s.
                itemDisplayCounter += counter.dt / 1f;
                itemZoomCounter += counter.dt / .7f;
                itemCount += counter.dt / 4f;
                if (itemZoomCounter > 1f)
                    itemZoomCounter = 1f;
                // The overshoot is carried over rather than dropped, so sub-stage timing does not
                // drift with uneven frame times.
                if (itemDisplayCounter > 1f)
                {

                    itemDisplayCounter -= 1f;

                    // The sub-stage stops at done and waits there until itemCount moves the tally
                    // to the next title.
                    if (currentScoreTitle != ScoreTitle.done)
                    {
                        // Each new sub-stage restarts the zoom, so the item being revealed grows
                        // in from scratch.
                        currentScoreTitle = (ScoreTitle)((int)(currentScoreTitle) + 1);
                        itemZoomCounter = 0f;
                        // Sounds fire on the step that reveals the outcome. A failed level sounds
                        // on reaching score, failed gold awards sound on reaching result, and
                        // every earned award plays the cheer on reaching result.
                        if (currentScoreTitle == ScoreTitle.score & currentTitle == Title.Level & !scoreObj.isLevelCompleted)
                            SoundHandler.PlaySound(SoundHandler.SoundType.failed);
                        if (currentScoreTitle == ScoreTitle.result & currentTitle == Title.GoldTime & !scoreObj.isCurrentGoldTimeGoldAward)
                            SoundHandler.PlaySound(SoundHandler.SoundType.failed);
                        if (currentScoreTitle == ScoreTitle.result & currentTitle == Title.GoldStars & !scoreObj.isCurrentCollectedGoldAward)
                            SoundHandler.PlaySound(SoundHandler.SoundType.failed);
                        if (currentScoreTitle == ScoreTitle.result & currentTitle == Title.Level & scoreObj.isLevelCompleted)
                            SoundHandler.PlaySound(SoundHandler.SoundType.yeah);
                        if (currentScoreTitle == ScoreTitle.result & currentTitle == Title.GoldTime & scoreObj.isCurrentGoldTimeGoldAward)
                            SoundHandler.PlaySound(SoundHandler.SoundType.yeah);
                        if (currentScoreTitle == ScoreTitle.result & currentTitle == Title.GoldStars & scoreObj.isCurrentCollectedGoldAward)
                            SoundHandler.PlaySound(SoundHandler.SoundType.yeah);

                        // Gold is credited once per title, on the step into done, so a title that
                        // advances before reaching done pays nothing.
                        if (currentScoreTitle == ScoreTitle.done)
                        {
                            if (currentTitle == Title.Level)
                                player.totalGold += scoreObj.goldAwardLevelCompleted;
                            if (currentTitle == Title.GoldTime)
                                player.totalGold += scoreObj.goldAwardBeatingTime;
                            if (currentTitle == Title.GoldStars)
                                player.totalGold += scoreObj.goldAwardCollected;
                        }
                    }

                    // Early advance: Title.Title moves on at its first sub-stage step, and an
                    // unearned time or pick-up award moves on the moment its score would show.
                    // That skips the score column and the payout.
                    if (currentTitle == Title.Title |
                        (currentTitle == Title.GoldTime & scoreObj.isCurrentGoldTimeGoldAward == false &
                        currentScoreTitle == ScoreTitle.score) |
                        (currentTitle == Title.GoldStars & scoreObj.isCurrentCollectedGoldAward == false &
                        currentScoreTitle == ScoreTitle.score))
                    {
                        itemCount = 0f;
                        itemZoomCounter = 0f;
                        currentTitle = (Title)((int)(currentTitle) + 1);
                        currentScoreTitle = ScoreTitle.start;
                    }
                }
                // Normal title advance after about four seconds. It keeps the overshoot and starts
                // the new title at its label.
                if (itemCount > 1f)
                {
                    itemCount -= 1f;
                    itemZoomCounter = 0f;
                    currentTitle = (Title)((int)(currentTitle) + 1);
                    currentScoreTitle = ScoreTitle.start;
                }

                // check if we should skip 
                while ((currentTitle == Title.GoldTime & currentLevel.timeToBeatGold <= 0f)
                    | (currentTitle == Title.GoldStars & currentLevel.starsToPickGold <= 0)
                    | (currentTitle == Title.BallUnlocked & scoreObj.ballUnlocked < 0)
                    | (currentTitle == Title.LevelUnlocked & scoreObj.levelsUnlocked == null)
                    | (currentTitle == Title.MiscUnlocked & scoreObj.isCurrentMiscUnlocked == false))
                {
                    // Skips titles that do not apply to this level or result. The loop always ends
                    // because Done matches none of the conditions.
                    itemCount = 0f;
                    itemZoomCounter = 0f;
                    currentTitle = (Title)((int)(currentTitle) + 1);
                    currentScoreTitle = ScoreTitle.start;
                }
            }

            // Debug overlay of the tally state.
            if (GameSetup.DEBUG)
            {
                counter.AddMoreStats("currentTitle:" + currentTitle.ToString());
                counter.AddMoreStats("currentScoreTitle:" + currentScoreTitle.ToString());
                counter.AddMoreStats("itemCount:" + itemCount.ToString("N2") + " itemDisplayCount" + itemDisplayCounter.ToString("N2"));
            }
        }

        /// <summary>
        /// returns true if we should continue 
        /// </summary>
        public static bool CheckForContinue(KeyboardState state, JoystickHandler joystick, MouseKeyboardHandler mouse)
        {
            // Input is accepted only once the tally is Done, so presses during the animation are
            // ignored.
            if (currentTitle == Title.Done)
            {
                if (KeyboardHandler.IsAnyKeyPressed())
                {
                    // Clearing the flag makes the next showing recapture the camera heading and
                    // restart the orbit.
                    flyDir0Set = false;
                    return true;
                }
                if (joystick.IsAnyButtonPressed())
                {
                    flyDir0Set = false;
                    return true;
                }
                if (mouse.IsAnyButtonPressed())
                {
                    flyDir0Set = false;
                    return true;
                }

            }
            return false;
        }

        /// <summary>
        /// Whether the orbit start has been captured for the current showing. Set on the first
        /// update and cleared when the player continues.
        /// </summary>
        public static bool flyDir0Set = false;

    }
}
