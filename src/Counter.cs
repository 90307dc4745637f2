/*
 * Keeps the game's frame clock and builds and draws the on-screen text for a level. Each
 * QueryCounter call reads the high-resolution performance counter and produces the scaled step dt
 * and the running times that every other method reads. UpdateCounter then writes the current
 * strings into TextObjects, and DisplayCountdown, DisplayScore and the other Display methods draw
 * them. InitGraphics must run after the Direct3D device exists and before any text is set or
 * drawn, and StartInfoTextsAtStart must run before UpdateCounter shows the level-start panel.
 * Start-panel fade timers, the pick-up message ring and the help-text cycle live in fields shared
 * by the update and draw methods, while the three Julian methods turn time into a sun direction
 * for the light, sun and stars.
 */
using System;
using System.Windows.Forms;
using Microsoft.DirectX;
using Microsoft.DirectX.Direct3D;
using System.Runtime.InteropServices;
using System.Security;
using System.Drawing;
using Font = Microsoft.DirectX.Direct3D.Font;

namespace RollinCoaster
{
    /// <summary>
    /// A single mutable object holding all frame-time and HUD-text state; outside code reads and
    /// writes its public fields directly, so flags like isStartInfo, isLosingBall and
    /// isZoomOutEvent act as switches for what the update and draw methods here do.
    /// </summary>
    public class Counter
    {
        //
        // Class for querying time-parameters in directX.
        //
        [DllImport("kernel32")]
	    [SuppressUnmanagedCodeSecurity]
        public static extern bool QueryPerformanceFrequency(ref long PerformanceFrequency);

        /// <summary>
        /// Both kernel32 imports fill a long passed by ref: the frequency call gives counter ticks
        /// per second and the counter call gives the current tick count, and dt is the tick
        /// difference times the inverse frequency. SuppressUnmanagedCodeSecurity removes the
        /// per-call security stack walk, which matters because the counter is read on every
        /// QueryCounter call.
        /// </summary>
        [DllImport("kernel32")]
	    [SuppressUnmanagedCodeSecurity]
	    public static extern bool QueryPerformanceCounter(ref long PerformanceCount);

        /// <summary>
        /// Used only to choose which pair of end-of-game lines UpdateCounter sets;
        /// ResetAtLevelStart sets it to -1, which falls into the final else branch there.
        /// </summary>
        public float displayEndCreditsCounter;
        public float quitLevelIn;
        /// <summary>
        /// These five arrays form a parallel ring of 30 pick-up messages indexed together by slot;
        /// a slot is live while its pickUpMsgExpTime is later than timeSecs.
        /// </summary>
        public TextObject[] pickUpTextObj;
        public float[] pickUpMsgExpTime;
        public int[] pickUpMoveStyle;
        public ColorValue[] pickUpMsgColv;
        public Vector2[] pickUpTxtSpeed;
        /// <summary>
        /// Next slot AddPickUpMessage writes; it wraps to 0 after the last slot, so the oldest
        /// message is overwritten.
        /// </summary>
        public int pickUpArrayPointer;
        /// <summary>
        /// Grows by dt while a countdown level has under 10 s left, and drives the red flash of the
        /// level time in DisplayScore.
        /// </summary>
        public float scoreFlashTimeCounter;
        public bool isStartInfo;
        public bool isStartCountdown;
        /// <summary>
        /// Seconds left in the start countdown; StartCountdown sets it to 3.8 and QueryCounter
        /// lowers it by dt.
        /// </summary>
        public float startCountdown;

        public bool isLosingBall;
        /// <summary>
        /// Seconds left before restart after losing the ball; QueryCounter lowers it only while
        /// isLosingBall is set.
        /// </summary>
        public float losingCountdown;
        public float counter10Sec1SecBip;
        public float counter1secSin;
        
        /// <summary>
        /// Sum of triangles reported through AddTrianglesDrawn since the last stats average;
        /// QueryCounter divides it by the frame count for statString and then zeroes it.
        /// </summary>
        private int nTrianglesDrawn;

        private long currentTimeStamp;
        private long previousTimeStamp;
        /// <summary>
        /// Seconds per counter tick, the inverse of countsPerSec; at 10,000,000 ticks per second
        /// this is 1e-7.
        /// </summary>
        private float secsPerCount;
        /// <summary>
        /// Scaled time summed since the last stats average; once it reaches averagePeriod (0.5 s)
        /// the fps figures are computed and it restarts from 0.
        /// </summary>
        private float timeElapsed;
        private long countsPerSec;
        private int numFrames;
        private float averagePeriod;
        /// <summary>
        /// Becomes true after the first completed averaging period and stays true, so DisplayStats
        /// draws statString only once it holds real figures.
        /// </summary>
        public bool isAveraged = false;

        /// <summary>
        /// While set, QueryCounter scales dt by zoomOutTimeDelayFactor, and SetHelpText and
        /// DisplayCountdown return without doing anything.
        /// </summary>
        public bool isZoomOutEvent;
        public float zoomOutTimeLength;
        public float zoomOutTimer;
        public Vector3 zoomOutPosition0;
        public Vector3 zoomOutPosition1;
        public float zoomOutTimeDelayFactor;

        /// <summary>
        /// Frame step in seconds after slow-down and zoom-out scaling and the optional 0.05 s cap;
        /// every timer in this class advances by it.
        /// </summary>
        public float dt;
        /// <summary>
        /// Sum of scaled dt since StartCounter; pick-up expiry, blinking, pulsing texts and the
        /// time of day are all measured against it.
        /// </summary>
        public float timeSecs;
        /// <summary>
        /// Sum of unscaled dtTrue since StartCounter, unaffected by slow-down, zoom-out or the cap.
        /// </summary>
        public float timeSecsTrue;
        public float fps;
        public float spf;
        /// <summary>
        /// Largest and smallest dt within the current averaging period; QueryCounter converts them
        /// to milliseconds for statString and then resets them to 0 and float.MaxValue.
        /// </summary>
        public float maxdt;
        public float mindt;
        private string statString;
        public string moreInfo;
        /// <summary>
        /// Debug lines queued by AddMoreStats and drawn by DisplayStats, which resets numMoreStats
        /// on every call; more than 100 additions between two DisplayStats calls would run past the
        /// end of the array.
        /// </summary>
        public string[] moreStats;
        public int numMoreStats;
        /// <summary>
        /// Smoothed horizontal position of the progress dot in 0–1; DisplayProgress eases it toward
        /// the requested progress each call.
        /// </summary>
        public float progressdotPos;
        /// <summary>
        /// Seconds left in the green flash of the level time after time has been awarded.
        /// </summary>
        public float timeFlashTime;

        public bool isTimeSlowDown;
        public float timeSlowDownFactor;
        /// <summary>
        /// The raw measured frame time before any scaling or capping.
        /// </summary>
        public float dtTrue;
        /// <summary>
        /// Delay before WRONG WAY is shown; it starts at 1 s when wrong-direction driving begins
        /// and the text appears once it drops below 0.
        /// </summary>
        public float wrongDirTimeUntilDisplay;
        public bool isWrongDirCountDownToDisplay;

        /// <summary>
        /// Length of one full game day in seconds of timeSecs, used only by JulianTimeOfDay.
        /// </summary>
        public float dayLength = 60.0f; // In seconds
        public float dayHour;
        public float day;
        public float dayMinute;
        public float daySecond;
        /// <summary>
        /// Position within the game day in 0–1, where 0.25 gives the highest sun; SetJulianTimeSoft
        /// eases from its previous value, so this field is carried state, not only output.
        /// </summary>
        public float dayFrac;
        public float sunPitch;
        public float sunYaw;
        /// <summary>
        /// Highest sun pitch in radians: 0.2222 of pi, which is 40 degrees.
        /// </summary>
        public float sunMaxPitch = 0.22222222f * FMath.PI;

        /// <summary>
        /// Direct3D font for debug statistics; InitGraphics creates it only when GameSetup.DEBUG is
        /// set, and DisplayStats checks the same flag before using it.
        /// </summary>
        private Font font;
        
        // These are Font-objects for boosters drawing.
        private Font fontBoostersMedium;
        /// <summary>
        /// Used only by DisplayEditorMode; fontBoostersSmall's pixel size is fSizeBS, which the
        /// editor layout also uses for its line spacing.
        /// </summary>
        private Font fontBoostersSmall;

        // These are textObjects for boosters drawing.
        private TextObject textTime;
        private TextObject textTimeTotal;
        private TextObject textTimeTotalInfo;
        private TextObject textTimeTotalOldRecord;
        private TextObject textGears0;
        private TextObject textGears1;
        private TextObject textGearUp;
        private TextObject textGearDown;

        /// <summary>
        /// Set by UpdateCounter from the ball's rpm against the gear tables, and read by
        /// DisplayScore to draw the pulsing gear prompts.
        /// </summary>
        private bool isGearUp;
        private bool isGearDown;
        private bool isDrawGears;

        private TextObject textEndOfGame0;
        private TextObject textEndOfGame1;
        private TextObject textCountDown;
        private TextObject textHelp;
        private TextObject textPressToContinue;
        /// <summary>
        /// Ten lines of the level-start panel; the index matches infoStartTextDisplayTime and
        /// infoStartTextSizeArg.
        /// </summary>
        private TextObject[] textStartInfo;

        private int numStartInfoTexts; // Counter for number of menu-posts
        private int infoStartTextCounter; // Counter for fades
        private float[] infoStartTextDisplayTime; // time-stamp for fades
        private float[] infoStartTextSizeArg; // size-multiplier of menu-posts

        private bool isInfoStartTextsDisplayed; // used test if done
        private string[] helpTextStrings;
        private int helpTextStringCounter;
        private float helpTextDisplayTime;
        /// <summary>
        /// True makes the next SetHelpText call restart the help cycle at the first string.
        /// </summary>
        private bool isHelpTextStart;
        /// <summary>
        /// Number of complete passes through helpTextStrings; with
        /// GameSetup.isShowHelpTextsOnlyOnce set, one pass stops further cycling.
        /// </summary>
        private int helpTextTurnAroundCounter;
        private TextObject textInfo0;
        private TextObject textInfo1;
        private TextObject textInfo2;
        private TextObject textRpm0;
        private TextObject textRpm1;
        private TextObject textLevel;
        private TextObject textEnergy0;
        private TextObject textEnergy1;
        private TextObject textEnergySymbol;
        private TextObject textLaps0;
        private TextObject textLaps1;
        private TextObject textLaps2;
        private TextObject textStars0;
        private TextObject textStars1;
        private TextObject textStars2;
        private TextObject textPressEsc;
        private float scoreCountDownLastTime;

        /// <summary>
        /// Font pixel sizes derived in InitGraphics from the window height.
        /// </summary>
        private float fSizeBL;
        private float fSizeBM;
        private float fSizeBSt;
        private float fSizeBS;
        private float fSizePN;
        /// <summary>
        /// Reads the counter frequency once, sizes the 30-slot pick-up ring and the 100-entry debug
        /// list, seeds a two-line default help cycle, and starts the clock through StartCounter. No
        /// text objects are created here; InitGraphics does that once a device exists.
        /// </summary>
        public Counter()
        {
            QueryPerformanceFrequency(ref countsPerSec);
            // Turning the frequency into a float step here lets QueryCounter convert a tick
            // difference into seconds with one multiply.
            secsPerCount = 1.0f / countsPerSec;
            pickUpTextObj = new TextObject[30];
            pickUpTxtSpeed = new Vector2[30];
            pickUpMsgExpTime = new float[30];
            pickUpMsgColv = new ColorValue[30];
            pickUpMoveStyle = new int[30];
            pickUpArrayPointer = 0;
            numFrames = 0;
            timeElapsed = 0.0f;
            averagePeriod = 0.5f;
            maxdt = 0.0f;
            // Starting at float.MaxValue makes the first measured dt become the minimum.
            mindt = float.MaxValue;
            moreStats = new string[100];
            numMoreStats = 0;
            helpTextStrings=new string[2];
            helpTextStrings[0]="Rolling Coaster";
            helpTextStrings[1] = "made by Alex Sample";
            helpTextDisplayTime = 0.0f;
            helpTextStringCounter = 0;
            isHelpTextStart = true;
            timeSlowDownFactor = 1.0f;
            StartCounter();            
        }

        /// <summary>
        /// Rewrites the help cycle with the player's current bindings. The string is split into one
        /// help string per '\n', and each '¤' followed by two digits is replaced by the name of a
        /// keyboard key, a mouse button action or a joystick button. For example "Press ¤25"
        /// becomes "Press " plus the joystick button mapped to Jump. The help cycle then restarts,
        /// so the new strings are shown from the first one.
        /// </summary>
        public void SetHelpTexts(string str, JoystickHandler joystick, MouseKeyboardHandler mouse)
        {
            string pattern0 = str;
            int index;
            int restLenth = 0;
            string[] multiStr = pattern0.Split(new char[] { '\n' });
            string rest;
            string code;
            // The old strings are replaced entirely, so the number of help strings equals the
            // number of lines in str.
            helpTextStrings = new string[multiStr.Length];
            for (int k = 0; k < multiStr.Length; k++)
            {
                pattern0 = multiStr[k];
                restLenth = 0;
                while (true)
                {                    
                    rest = "";
                    // IndexOf throws when its start index passes the string length, so the search
                    // stops first once restLenth has run past the line.
                    if (restLenth > pattern0.Length) break;
                    index = pattern0.IndexOf('¤', restLenth);

                    // No further marker remains in this line, so it is finished.
                    if (index < 0) break;
                    restLenth = index + 3;
                    // The two characters after the marker form the code; int.Parse throws
                    // FormatException if they are not digits, and indexing throws if the marker
                    // sits among the last two characters of the line.
                    code = pattern0[index + 1].ToString() + pattern0[index + 2].ToString();
                    // Codes 0–8 pick entries of KeyboardHandler.keys in a remapped order (1 reads
                    // keys[2], 3 reads keys[1], and so on). Codes 11–13 read
                    // mouse.buttonActionMap, and 20 and 23–28 ask the joystick for the button
                    // mapped to an action. Any other number, such as 9, 10 or 21, yields
                    // "ERROR?!".
                    switch (int.Parse(code))
                    {
                        case 0:
                            rest = KeyboardHandler.keys[0].ToString();
                            break;
                        case 1:
                            rest = KeyboardHandler.keys[2].ToString();
                            break;
                        case 2:
                            rest = KeyboardHandler.keys[3].ToString();
                            break;
                        case 3:
                            rest = KeyboardHandler.keys[1].ToString();
                            break;
                        case 4:
                            rest = KeyboardHandler.keys[5].ToString();
                            break;
                        case 5:
                            rest = KeyboardHandler.keys[4].ToString();
                            break;
                        case 6:
                            rest = KeyboardHandler.keys[6].ToString();
                            break;
                        case 7:
                            rest = KeyboardHandler.keys[7].ToString();
                            break;
                        case 8:
                            rest = KeyboardHandler.keys[8].ToString();
                            break;
                        case 11:
                            rest = mouse.buttonActionMap[0].ToString();
                            break;
                        case 12:
                            if (mouse.buttonActionMap.Length >= 1)
                                rest = mouse.buttonActionMap[1].ToString();
                            break;
                        case 13:
                            if (mouse.buttonActionMap.Length >= 2)
                                rest = mouse.buttonActionMap[2].ToString();
                            break;
                        case 20:
                            rest = joystick.ButtonMapped(JoystickHandler.Action.Acc).ToString();
                            break;
                        case 23:
                            rest = joystick.ButtonMapped(JoystickHandler.Action.Break).ToString();
                            break;
                        case 24:
                            rest = joystick.ButtonMapped(JoystickHandler.Action.Speed).ToString();
                            break;
                        case 25:
                            rest = joystick.ButtonMapped(JoystickHandler.Action.Jump).ToString();
                            break;
                        case 26:
                            rest = joystick.ButtonMapped(JoystickHandler.Action.Time).ToString();
                            break;
                        case 27:
                            rest = joystick.ButtonMapped(JoystickHandler.Action.GearUp).ToString();
                            break;
                        case 28:
                            rest = joystick.ButtonMapped(JoystickHandler.Action.GearDown).ToString();
                            break;
                        default:
                            rest = "ERROR?!";
                            break;
                    }
                    // Replace swaps every occurrence of this code in the line at once, so a
                    // repeated code is resolved in one pass; the search then continues right
                    // after the inserted text in the rewritten line.
                    pattern0 = pattern0.Replace("¤" + code, rest);
                    restLenth = index + rest.Length;
                }
                // The fully substituted line becomes help string k.
                helpTextStrings[k]=pattern0;
            }  
            // Resetting here makes the next SetHelpText call show the first rewritten string.
            helpTextDisplayTime=0.0f;
            helpTextStringCounter=0;
            isHelpTextStart=true;
        }

        /// <summary>
        /// Initializes the test objects.  Must be called after the 3D device
        /// is created.
        /// </summary>
        /// <param name="device">A Direct3D device object.</param>
        public void InitGraphics(Device device)
        {
            // Create text objects for screen-print
            textStartInfo = new TextObject[10];
            // Ten text objects match the ten-entry timing arrays made in StartInfoTextsAtStart, so
            // at most ten start-panel lines can be written.
            for (int k = 0; k < 10; k++)
                textStartInfo[k] = TextObject.CreateTextObject(device, 50);
            textEndOfGame0 = TextObject.CreateTextObject(device, 70);
            textEndOfGame1 = TextObject.CreateTextObject(device, 100);
            textPressToContinue = TextObject.CreateTextObject(device, 50);
            textHelp= TextObject.CreateTextObject(device, 100);
            
            textTime = TextObject.CreateTextObject(device, 20);
            textTimeTotalInfo = TextObject.CreateTextObject(device, 20);
            textTimeTotalOldRecord = TextObject.CreateTextObject(device, 20);
            textTimeTotal = TextObject.CreateTextObject(device, 20);
            textCountDown = TextObject.CreateTextObject(device, 3);
            textGears0 = TextObject.CreateTextObject(device, 10);
            textGears1 = TextObject.CreateTextObject(device, 10);
            textGearUp = TextObject.CreateTextObject(device, 10);
            textGearDown = TextObject.CreateTextObject(device, 10);

            textInfo0 = TextObject.CreateTextObject(device, 50);
            textInfo1 = TextObject.CreateTextObject(device, 50);
            textInfo2 = TextObject.CreateTextObject(device, 50);
            textRpm0 = TextObject.CreateTextObject(device, 10);
            textRpm1 = TextObject.CreateTextObject(device, 10);
            textLevel = TextObject.CreateTextObject(device, 50);
            textEnergy0 = TextObject.CreateTextObject(device, 10);
            textEnergy1 = TextObject.CreateTextObject(device, 5);
            textEnergySymbol = TextObject.CreateTextObject(device, 2);
            textLaps0 = TextObject.CreateTextObject(device, 5);
            textLaps1 = TextObject.CreateTextObject(device, 5);
            textLaps2 = TextObject.CreateTextObject(device, 7);
            textStars0 = TextObject.CreateTextObject(device, 20);
            textStars1 = TextObject.CreateTextObject(device, 5);
            textStars2 = TextObject.CreateTextObject(device, 20);
            textPressEsc = TextObject.CreateTextObject(device, 20);
            // One text object per pick-up ring slot keeps the ring and its text objects in step.
            for (int k = 0; k < pickUpTextObj.Length; k++)
            {
                pickUpTextObj[k] = TextObject.CreateTextObject(device, 20);
            }

            // The debug font exists only when GameSetup.DEBUG is set; DisplayStats and
            // DisposeFonts account for a null font otherwise.
            if (GameSetup.DEBUG)
            {
                FontDescription description = new FontDescription();
                font = new Font(device, description);
            }
            // Fonts scale with the window height: a 600-pixel-high window gives 30, so fSizeBL =
            // 24, fSizeBM = 15 and fSizeBS = 9.
            float fontSizeInPixels = GameSetup.windowSizeY / 20.0f;
            // Fonts for boosters-texts
            System.Drawing.Font drawingFont = new System.Drawing.Font(
                                "Arial",
                                 fontSizeInPixels,
                                 System.Drawing.FontStyle.Bold);
            System.Drawing.Font drawingFont0 = new System.Drawing.Font(
                                "Arial",
                                 fontSizeInPixels * 0.75f);
            this.fSizeBL = fontSizeInPixels * 0.8f;
            this.fSizeBM = fontSizeInPixels * 0.5f;
            this.fSizeBS = fontSizeInPixels * 0.3f;
            System.Drawing.Font drawingFont1 = new System.Drawing.Font(
                                "Arial",
                                 fSizeBL,
                                 System.Drawing.FontStyle.Regular);
            System.Drawing.Font drawingFont2 = new System.Drawing.Font(
                                "Arial",
                                 fSizeBM,
                                System.Drawing.FontStyle.Regular);
            System.Drawing.Font drawingFont3 = new System.Drawing.Font(
                                "Arial",
                                 fSizeBS,
                                System.Drawing.FontStyle.Regular);
            // Only these two Direct3D fonts are kept beyond this method, and they are released
            // through DisposeFonts.
            fontBoostersMedium = new Font(device, drawingFont2);
            fontBoostersSmall = new Font(device, drawingFont3);
            // The Direct3D fonts keep their own copies of the descriptions.
            drawingFont.Dispose(); drawingFont0.Dispose(); drawingFont1.Dispose(); drawingFont2.Dispose(); drawingFont3.Dispose();
        }

        /// <summary>
        /// Each font is disposed only if it exists and is not already disposed, so this can run
        /// before InitGraphics or more than once, and the debug font may be null outside DEBUG.
        /// </summary>
        public void DisposeFonts()
        {
            if (font != null)
                if (!font.Disposed) font.Dispose();
            if (fontBoostersMedium != null)
                if (!fontBoostersMedium.Disposed) fontBoostersMedium.Dispose();
            if (fontBoostersSmall != null)
                if (!fontBoostersSmall.Disposed) fontBoostersSmall.Dispose();
        }

        /// <summary>
        /// Restarts game time at zero and takes a fresh timestamp, so the next QueryCounter
        /// measures from this moment rather than including whatever time passed before it. It also
        /// resets the slow-down factor to 1.
        /// </summary>
        public void StartCounter()
        {
            timeSlowDownFactor = 1.0f;
            QueryPerformanceCounter(ref previousTimeStamp);
            timeSecs = 0.0f;
            scoreCountDownLastTime = timeSecs;
            timeSecsTrue = 0.0f;
        }

        /// <summary>
        /// moreInfo is drawn by DisplayStats, which clears it after drawing; QueryCounter also
        /// clears it at the end of each averaging period.
        /// </summary>
        public void SetMoreInfo(string txt)
        {
            moreInfo = txt;
        }

        /// <summary>
        /// Appends with a space separator; string concatenation treats a null moreInfo as empty, so
        /// the result then starts with a space.
        /// </summary>
        public void AddMoreInfo(string txt)
        {
            moreInfo = moreInfo + " " + txt;
        }

        /// <summary>
        /// Queues one debug line for the next DisplayStats call, which resets the count.
        /// </summary>
        public void AddMoreStats(string txt)
        {
            moreStats[numMoreStats++] = txt;
        }

        public void AddTrianglesDrawn(int triangles)
        {
            nTrianglesDrawn += triangles;
        }

        /// <summary>
        /// The 3.8 s run down in QueryCounter; the level clock starts once isStartCountdown clears
        /// below 0.5 s, while the number stays on screen until startCountdown reaches 0.
        /// </summary>
        public void StartCountdown()
        {
            isStartCountdown = true;
            startCountdown = 3.8f;
        }

        /// <summary>
        /// Arms the level-start panel. Every line begins with display time 1.0, which
        /// DisplayCountdown draws at its largest and fully transparent, and with a line-spacing
        /// factor of 1.1. UpdateCounter indexes these arrays, so this must run before UpdateCounter
        /// while isStartInfo is true.
        /// </summary>
        public void StartInfoTextsAtStart()
        {
            isStartInfo = true;
            isInfoStartTextsDisplayed = false;
            infoStartTextCounter = 0;
            infoStartTextDisplayTime = new float[10];
            infoStartTextSizeArg = new float[10];
            for (int k = 0; k < infoStartTextDisplayTime.Length; k++)
            {
                infoStartTextDisplayTime[k] = 1.0f;
                infoStartTextSizeArg[k] = 1.1f;
            }
        }

        /// <summary>
        /// Refreshes every HUD string from the current ball, level and score but draws nothing. It
        /// also times the reveal of the level-start panel and, once all lines are shown, waits for
        /// any key, mouse or joystick button before handing over to the start countdown.
        /// DisplayCountdown and DisplayScore draw what this leaves in the text objects.
        /// </summary>
        public void UpdateCounter(PlayerBall ball, Level currentLevel, Score scoreObj, PlayerData player, JoystickHandler joystick, MouseKeyboardHandler mouse, LavaMap lava)
        {
            float m = 0.0f;
            float s = 0.0f;
            string strTime = "";
            if (currentLevel.isCountDown)
            {
                // Countdown time is shown as seconds and tenths: levelTime 12.37 gives s = 12 and
                // s_hund = floor(123.7 − 120) = 3, so "12.3".
                s = FMath.Floor(ball.rollinProp.levelTime);
                while (s > 60.0f) s -= 60.0f;
                float s_hund = FMath.Floor(ball.rollinProp.levelTime * 10.0f - FMath.Floor(ball.rollinProp.levelTime) * 10.0f);
                // A negative remaining time shows as "0.0".
                if (s < 0.0f)
                {
                    s = 0.0f;
                    s_hund = 0.0f;
                }
                strTime = s.ToString("N0") + "." + s_hund.ToString("N0");
            }

            // Total time is shown as minutes:seconds:hundredths: 75.456 s gives m = 1, s = 75
            // reduced to 15, and hundredths = floor(7545.6 − 7500) = 45, so "1:15:45".
            m = FMath.Floor(ball.rollinProp.levelTimeTotal / 60.0f);
            s = FMath.Floor(ball.rollinProp.levelTimeTotal);
            while (s >= 60.0f) s -= 60.0f;
            float s_hundTotal = FMath.Floor(ball.rollinProp.levelTimeTotal * 100.0f - FMath.Floor(ball.rollinProp.levelTimeTotal) * 100.0f);
            if (s < 0.0f)
            {
                s = 0.0f;
                s_hundTotal = 0.0f;
            }
            string strM = m.ToString("N0");
            string strS = s.ToString("N0");
            // Pads to two digits, so 5 s shows as "05".
            if (strS.Length == 1) strS = "0" + strS;
            string strS_hund = s_hundTotal.ToString("N0");
            if (strS_hund.Length == 1) strS_hund = "0" + strS_hund;
            string strTimeTotal = strM + ":" + strS + ":" + strS_hund;

            // For the level whose indexNum is 87804, the time field shows the lava percentage
            // instead. The end-of-game pair follows displayEndCreditsCounter: 5–20 gives the first
            // pair, 20–40 the second and 41–70 the third. Any other value, including −1 after
            // ResetAtLevelStart and the gap from 40 to 41, gives the last pair.
            if (currentLevel.indexNum == 87804)
            {
                strTime = "Eruption:" + (lava.lavaFraction* 100.0f).ToString("N0") +"%";
                if (displayEndCreditsCounter >= 5.0f && displayEndCreditsCounter < 20.0f)
                {
                    textEndOfGame0.SetText("This is the end of the demo version");
                    textEndOfGame1.SetText("I hope you enjoyed playing the game");
                }
                else
                if (displayEndCreditsCounter >= 20.0f && displayEndCreditsCounter < 40.0f)
                {
                    textEndOfGame0.SetText("Keep going to get a nice cred-award");
                    textEndOfGame1.SetText("There is a secret ball in the select ball-menu");
                }
                else
                if (displayEndCreditsCounter >= 41.0f && displayEndCreditsCounter < 70.0f)
                {
                    textEndOfGame0.SetText("Game written by Alex Sample");
                    textEndOfGame1.SetText("Music by Sam Example");
                }
                else
                {
                    textEndOfGame0.SetText("Keep going!");
                    textEndOfGame1.SetText("You will recieve +10 creds at the finish");
                }
            }

            if (currentLevel.isCountDown)
                textTime.SetText(strTime);
            textTimeTotal.SetText(strTimeTotal);
            textTimeTotalInfo.SetText("Time:");
            textTimeTotalOldRecord.SetText("Record:" + currentLevel.recordTimeTmpString);
            // Countdown at start
            if (isStartInfo)
            {
                // counter is the next free panel line; all lines are rewritten on every call, so
                // the panel tracks level data while it is shown.
                int counter = 0;
                
                textStartInfo[counter++].SetText("Level: " + currentLevel.name + " " + currentLevel.coarseNumber.ToString());
                // known challenge?
                if (player.IsLevelCompleted(currentLevel))
                {
                    textStartInfo[counter++].SetText("Level already completed");
                }
                // Get texts for the victory types
                if (currentLevel.victoryType == Level.victoryTypes.Finish)
                {
                    if (currentLevel.laps <= 1)
                    {
                        textStartInfo[counter++].SetText("Reach finish");
                    }
                    else
                    {
                        textStartInfo[counter++].SetText("Complete " +
                         currentLevel.laps.ToString() + " laps");
                    }
                    if (currentLevel.starsToPick > 0)
                    {
                        textStartInfo[counter++].SetText("and collect " + 
                          currentLevel.starsToPick.ToString() + " pick-ups");
                    }
                    if (currentLevel.isCountDown)
                    {
                        textStartInfo[counter++].SetText("before timer reaches zero");
                    }
                }
                if (currentLevel.victoryType == Level.victoryTypes.AllConditionsFinish)
                {
                    if (currentLevel.laps <= 1)
                    {
                        textStartInfo[counter++].SetText("Collect " + 
                            currentLevel.starsToPick.ToString() + " pick-ups");
                        textStartInfo[counter++].SetText("then reach finish");
                    }
                    else
                    {
                        textStartInfo[counter++].SetText("Collect " + 
                            currentLevel.starsToPick.ToString() + " pick-ups");
                        textStartInfo[counter++].SetText("and complete at least " + 
                            currentLevel.laps.ToString() + " laps");
                        textStartInfo[counter++].SetText("then reach finish");
                    }
                    if (currentLevel.isCountDown)
                    {
                        textStartInfo[counter++].SetText("before timer reaches zero");
                    }
                }
                if (currentLevel.victoryType == Level.victoryTypes.AllConditionsDirect)
                {
                    // With 0 laps only pick-ups are asked for, with 1 lap reaching the finish is
                    // added, and with more laps a lap count is asked for with no finish line.
                    if (currentLevel.laps == 0)
                    {
                        textStartInfo[counter++].SetText("Collect " + 
                            currentLevel.starsToPick.ToString() + " pick-ups");
                    }
                    else if (currentLevel.laps == 1)
                    {
                        textStartInfo[counter++].SetText("Collect " + 
                            currentLevel.starsToPick.ToString() + " pick-ups");
                        textStartInfo[counter++].SetText("then reach finish");
                    }
                    else
                    {
                        textStartInfo[counter++].SetText("Collect " +
                           currentLevel.starsToPick.ToString() + " pick-ups");
                        textStartInfo[counter++].SetText("and complete at least "+
                            currentLevel.laps.ToString() + " laps");
                    }
                    if (currentLevel.isCountDown)
                    {
                        textStartInfo[counter++].SetText("before timer reaches zero");
                    }
                }
                // The last goal line gets a 1.8 spacing factor to leave a gap before the award
                // lines; counter is at least 1 here because the level-name line is always written.
                infoStartTextSizeArg[counter - 1] = 1.8f;

                // Present gold-awards for this level
                if (currentLevel.timeToBeatGold > 0.0f ||
                    currentLevel.starsToPickGold > 0)
                {
                    textStartInfo[counter++].SetText("For additional creds:");
                }
                // Assigns 1.3 to whichever line is now last: the award heading if one was added,
                // otherwise the goal line that has just received 1.8.
                infoStartTextSizeArg[counter - 1] = 1.3f;
                if (currentLevel.timeToBeatGold > 0.0f)
                {
                    string str = "Complete before timer reaches " +
                        currentLevel.timeToBeatGold.ToString("N0");
                    if (player.IsLevelGoldTimeAwarded(currentLevel))
                        str += " already awarded";
                    else
                    {
                        if (currentLevel.scoreGoldTime > 1)
                            str += " to gain " + currentLevel.scoreGoldTime.ToString() + " cred";
                        else
                            str += " to gain " + currentLevel.scoreGoldTime.ToString() + " cred";
                    }
                    textStartInfo[counter++].SetText(str);
                }

                if (currentLevel.starsToPickGold > 0)
                {
                    string str = "Collect " +
                        currentLevel.starsToPickGold.ToString() + " pick-ups";
                    if (player.IsLevelGoldStarsAwarded(currentLevel))
                        str += " already awarded";
                    else
                    {
                        if (currentLevel.starsPickedGoldScore > 1)
                            str += " to gain " + currentLevel.starsPickedGoldScore +
                                " stars";
                        else
                            str += " to gain " + currentLevel.starsPickedGoldScore +
                                " star";
                    }
                    textStartInfo[counter++].SetText(str);
                }

                // Lines set on earlier calls beyond this count stay in their objects but are
                // neither timed nor drawn.
                numStartInfoTexts = counter;   

                // This level replaces the whole panel with three fixed lines.
                if (currentLevel.indexNum == 87804)
                {
                    textStartInfo[0].SetText("The volcano is exploding");
                    textStartInfo[1].SetText("Escape the island");
                    textStartInfo[2].SetText("Watch out for the lava");
                    numStartInfoTexts = 3;
                }
                // Test for done?
                int testForDone = 0;
                // Every revealed line, plus the one at index infoStartTextCounter, loses display
                // time: at the full rate while revealing and at a tenth of it once all are shown.
                // Lines that reach 0 are clamped there and counted.
                for(int n=0;n<=infoStartTextCounter;n++)
                {
                    if (isInfoStartTextsDisplayed)
                        infoStartTextDisplayTime[n] -= this.dt * 0.1f;
                    else
                        infoStartTextDisplayTime[n] -= this.dt;
                    if (infoStartTextDisplayTime[n] < 0.0f)
                    {
                        infoStartTextDisplayTime[n] = 0.0f;
                        testForDone++;
                    }

                }
                // Next?
                if (infoStartTextCounter < numStartInfoTexts)
                if (infoStartTextDisplayTime[infoStartTextCounter] <= 0.5f)
                {
                    // A new line is revealed once the newest reaches 0.5, that is every 0.5 s at
                    // the full rate; four lines appear at 0, 0.5, 1.0 and 1.5 s. The cap stops the
                    // counter at numStartInfoTexts, an index DisplayCountdown skips, so that slot
                    // serves only as timing.
                    infoStartTextCounter++;
                    if (infoStartTextCounter > numStartInfoTexts)
                        infoStartTextCounter = numStartInfoTexts;
                }
                // Done?                    
                if (testForDone >= numStartInfoTexts)
                {
                    // Once enough lines have settled at 0, the panel drains slowly, starts the
                    // highlight sweep and waits for input.
                    isInfoStartTextsDisplayed = true;
                }
                
                
                // Blink these texts
                if (isInfoStartTextsDisplayed)
                {
                    // A highlight sweeps the panel every 2.5 s: counterOne runs from −N to 6N over
                    // each cycle, so it lands on real lines for only a seventh of the cycle, about
                    // 0.36 s. That line and the next two gain 0.2·dt, a net 0.1·dt against the
                    // slow drain, so they swell and fade a little. With N = 5 and a cycle fraction
                    // of 0.2, counterOne is 0.2·35 − 5 = 2.
                    int counterOne = (int)(FMath.Remainder(timeSecs * 0.4f) * numStartInfoTexts * 7.0f - numStartInfoTexts);
                    int counterTwo = counterOne + 1;
                    int counterThree = counterOne+2;
                    if ((counterOne) < numStartInfoTexts && counterOne >= 0)
                    {
                        infoStartTextDisplayTime[counterOne] += this.dt * 0.2f;
                    }
                    if ((counterTwo) < numStartInfoTexts && counterTwo >= 0)
                    {
                        infoStartTextDisplayTime[counterTwo] += this.dt * 0.2f;
                    }
                    if ((counterThree) < numStartInfoTexts && counterThree >= 0)
                    {
                        infoStartTextDisplayTime[counterThree] += this.dt * 0.2f;
                    }
                    
                    textPressToContinue.SetText("Press any key or button to start");
                    // Any input ends the panel and starts the 3.8 s countdown; with isStartInfo
                    // cleared, this panel code stops on the next call.
                    if (joystick.IsAnyButtonPressed() ||
                        mouse.IsAnyButtonPressed() ||
                        KeyboardHandler.IsAnyKeyPressed())
                    {
                        isStartInfo = false;
                        StartCountdown();
                    }

                }
            }
            // "N0" rounds, so 3.8 shows "4", 3.4 shows "3" and anything under 0.5 shows "0".
            if (startCountdown > 0.0f)
                textCountDown.SetText(startCountdown.ToString("N0"));
            if (isLosingBall && losingCountdown < 3.0f)
            {
                textInfo2.SetText("RESTART");
                // Rounds the remaining restart time up to whole seconds: 2.3 gives 3 and 0.2 gives
                // 1.
                int bip = (int)FMath.Floor(losingCountdown + 0.999999f);
                textCountDown.SetText(bip.ToString());
            }
            if (startCountdown > 0)
                textPressEsc.SetText("Go in " + startCountdown.ToString("N0") + " seconds");
            else
                textPressEsc.SetText("Press ESC for menu");
            textRpm0.SetText("RPMx10");
            // rpm is the angular speed divided by pi, times 0.3, and is shown ×10 under the RPMx10
            // label; an angular speed of 10π rad/s gives rpm 3 and shows "30".
            float rpm = ball.move.angularVel.Length() / FMath.PI * 0.3f;
            textRpm1.SetText((rpm*10.0f).ToString("N0"));
            // Gear prompts apply only to ball types with more than one gear; rpm is compared with
            // the per-gear up and down thresholds in BallGear.
            if (PlayerBall.ballNumGears[ball.ballType] > 1)
            {
                this.isDrawGears = true;
                textGears0.SetText("Gear");
                if (rpm > BallGear.gearUpRPM[ball.move.gear])
                {
                    isGearUp = true;
                    textGearUp.SetText("Gear up");
                }
                else
                    isGearUp = false;
                if (rpm < BallGear.gearDownRPM[ball.move.gear])
                {
                    isGearDown = true;
                    textGearDown.SetText("Gear down");
                }
                else
                    isGearDown = false;
                textGears1.SetText(PlayerBall.ballGearNames[ball.ballType, ball.move.gear]);
            }
            else this.isDrawGears = false;
            // The warning waits for 1 s of continuous wrong-direction driving; leaving the wrong
            // direction clears the flag, so the next occurrence waits again.
            if (ball.ride.isWrongDirection)
            {
                if (!isWrongDirCountDownToDisplay)
                {
                    isWrongDirCountDownToDisplay = true;
                    wrongDirTimeUntilDisplay = 1.0f;
                }
                wrongDirTimeUntilDisplay -= this.dt;
                if (wrongDirTimeUntilDisplay < 0.0f)
                {
                    textInfo1.SetText("WRONG WAY");
                }
            }
            else
            {
                isWrongDirCountDownToDisplay = false;
            }
            textEnergy0.SetText("Energy");
            textEnergy1.SetText(ball.rollinProp.energy.ToString("N0"));
            textEnergySymbol.SetText("*");
            if (currentLevel.laps > 1)
            {
                textLaps0.SetText("Lap");
                // lapCount is zero-based and the shown lap is clamped to the total, so after 3 of
                // 3 laps it still reads "3/3".
                int lapCountDisplay = currentLevel.lapCount + 1;
                
                if (lapCountDisplay > currentLevel.laps)
                    lapCountDisplay = currentLevel.laps;
                textLaps1.SetText(lapCountDisplay.ToString("N0"));
                textLaps2.SetText("/" + currentLevel.laps.ToString("N0"));
                
            }
            // Shows the required pick-ups still missing until they are met, then, if a gold count
            // exists, the remainder toward it. With starsToPick 5, gold 8 and 6 collected, 0 are
            // still required, so the gold branch shows "2 to award".
            if (currentLevel.starsToPick > 1 || currentLevel.starsToPickGold > 1)
            {
                int numStarsDisp = currentLevel.starsToPick - scoreObj.numStarsCollected;
                if (numStarsDisp < 0) numStarsDisp = 0;
                if (numStarsDisp > 0 || currentLevel.starsToPickGold == 0)
                {
                    textStars0.SetText("Pick-ups");
                    if (numStarsDisp == 0)
                    {
                        textStars1.SetText("");
                        textStars2.SetText("completed");
                    }
                    else
                    {
                        textStars1.SetText(numStarsDisp.ToString("N0"));
                        textStars2.SetText(" needed");
                    }
                }
                else
                {
                    // Goldaward
                    textStars0.SetText("Pick-ups");
                    numStarsDisp = currentLevel.starsToPickGold - scoreObj.numStarsCollected;
                    if (numStarsDisp <= 0)
                    {
                        textStars1.SetText("");
                        textStars2.SetText("award completed");
                    }
                    else
                    {
                        textStars1.SetText(numStarsDisp.ToString("N0"));
                        textStars2.SetText(" to award");
                    }
                }
            }
        }
        // Set help text if awailable.
        public void SetHelpText()
        {
            // Help is paused during a zoom-out event, and with isShowHelpTextsOnlyOnce it stops
            // cycling after one full pass.
            if (isZoomOutEvent) return;
            if (GameSetup.isShowHelpTexts)
            if (!(GameSetup.isShowHelpTextsOnlyOnce && (helpTextTurnAroundCounter > 0)))
            {
                if (isHelpTextStart)
                {
                    helpTextDisplayTime = 0.0f;
                    helpTextStringCounter = 0;
                    textHelp.SetText(helpTextStrings[helpTextStringCounter]);
                    isHelpTextStart = false;
                    helpTextTurnAroundCounter = 0;
                }
                else
                    helpTextDisplayTime += this.dt;
                // Each string stays for 7 s of scaled time; DisplayScore draws it only while
                // helpTextDisplayTime is under 6, which leaves a 1 s gap before the next string.
                if (helpTextDisplayTime > 7.0f)
                {
                    helpTextDisplayTime = 0.0f;
                    helpTextStringCounter++;
                    // Wrapping around counts one full pass, which the once-only option checks.
                    if (helpTextStringCounter >= helpTextStrings.Length)
                    {
                        helpTextStringCounter = 0;
                        helpTextTurnAroundCounter++;
                    }
                    textHelp.SetText(helpTextStrings[helpTextStringCounter]);
                }
            }
        }

        /// <summary>
        /// Measures the scaled time since the previous call and advances every clock. With
        /// isLimitDt, dt is capped at 0.05 s after scaling: a 0.1 s frame under slow-down becomes
        /// 0.02 and is not capped, while without slow-down it is cut to 0.05. timeSecsTrue still
        /// receives the raw value.
        /// </summary>
        public void QueryCounter(bool isLimitDt)
        {
            QueryPerformanceCounter(ref currentTimeStamp);
            // Compute the time since the last frame in seconds
            dt = (currentTimeStamp - previousTimeStamp) * secsPerCount;
            dtTrue = dt;
            if (isTimeSlowDown)
            {
                // Slow-down runs game time at a fifth of real time.
                dt *= 0.2f;
            }
            if (isZoomOutEvent)
            {
                dt *= zoomOutTimeDelayFactor;
            }
            if (dt > 0.05f && isLimitDt) dt = 0.05f;
            // Add time to total time
            timeSecs += dt;
            // Prepare for next frame.
            previousTimeStamp = currentTimeStamp;
            // update elapsed time. Used to calc FPS and update font.
            timeElapsed += dt;
            timeSecsTrue += dtTrue;
            // Update countdown-phase at start of level.
            if (startCountdown > 0.0f)
            {
                startCountdown -= dt;
                // Below 0.5 s the countdown counts as over for timing, so CountLevelTime starts
                // counting, while the number is still drawn until startCountdown reaches 0.
                if (startCountdown < 0.5f)
                {
                    isStartCountdown = false;
                }
            }
            // Update phase at lost ball
            if (isLosingBall)
            losingCountdown-= dt;
            // Get max and min dt
            if (dt > maxdt)
                maxdt = dt;
            // These extremes are tracked on every call but are converted and reset only inside the
            // stats block.
            if (dt < mindt)
                mindt = dt;
            // Calculate FPS every averaging period
            if (GameSetup.isDisplayStats)
            {
                // Stats average over 0.5 s of scaled time: 30 frames in 0.5 s give fps 60 and spf
                // 16.7 ms, and triangles are averaged per frame.
                numFrames++;
                if (timeElapsed >= averagePeriod)
                {
                    fps = numFrames / timeElapsed;
                    spf = timeElapsed / numFrames*1000.0f;
                    isAveraged = true;
                    float triang = nTrianglesDrawn / (float)numFrames;
                    // Converted to milliseconds in place only for the string; both are reset right
                    // after.
                    maxdt *= 1000.0f;
                    mindt *= 1000.0f;
                    statString = "fps: " +
                        fps.ToString("N0") +
                        ", spf: " + 
                        spf.ToString("N0") +
                        " ms, max dt: " + maxdt.ToString("N0") +
                        " ms, min dt: " + mindt.ToString("N0") +
                        " ms triangles drawn: " + triang.ToString("N0") +
                        " VB#" + CommonTasks.NumberOfVBs().ToString() +
                        " IB#" + CommonTasks.NumberOfIBs().ToString() +
                        " E#" + CommonTasks.effects.Length.ToString() +
                        " T#" + CommonTasks.textures.Length.ToString();
                    // Clearing moreInfo here limits the debug line to text added within the
                    // current averaging period.
                    moreInfo = "";
                    maxdt = 0.0f;
                    mindt = float.MaxValue;
                    timeElapsed = 0.0f;
                    numFrames = 0;
                    nTrianglesDrawn = 0;
                }
            }
        }

        /// <summary>
        /// Calculates time of day from TOAS.
        /// </summary>
        /// <param name="light"></param>
        /// <param name="sun"></param>
        /// <param name="stars"></param>
        public void JulianTimeOfDay(ref LightProperties light, Sun sun, Stars stars)
        {
            // TOAS
            // Count fraction of day in 0-23 sec. 
            // First (in start of function) the time is displaced to 0-23.9999, then 0-1
            dayFrac = timeSecs / dayLength + (0.25f-1.0f/24.0f);
            // With the offset 0.25 − 1/24, timeSecs 0 gives dayFrac 0.2083 and dayHour 5.0, and
            // with dayLength 60 a game day passes every minute. day counts the whole days elapsed
            // before the fraction is kept.
            day = FMath.Floor(dayFrac);
            dayFrac = FMath.Remainder(dayFrac); // fraction of day in 0-1
            // Now 0-1 is 0-23 in clock-time.
            dayHour = dayFrac * 24.0f;
            // As with dayFrac, FMath.Remainder leaves these in 0–1, so they hold the fraction of
            // the current minute and second rather than clock minutes or seconds.
            dayMinute = FMath.Remainder(dayFrac * 24.0f * 60.0f);
            daySecond = FMath.Remainder(dayFrac * 24.0f * 60.0f * 60.0f);
            // Set sun yaw and pitch
            sunYaw = -dayFrac * FMath.PI * 2.0f;
            // Yaw turns once per day, and pitch is sin(2π·dayFrac)·sunMaxPitch: dayFrac 0.25 gives
            // +40 degrees, 0 and 0.5 give 0, and 0.75 gives −40 degrees. sun.SetYawPitch is given
            // light.lightVec after SetLightProperties has run, so these two calls keep this order.
            sunPitch = FMath.Sin(-sunYaw)*sunMaxPitch;
            // Set lightvector which is used for 3D-items
            light.SetLightProperties(sunPitch, sunYaw);
            // Calc sun texture coordinates
            sun.SetYawPitch(sunPitch, sunYaw, light.lightVec);
            
            // Test for star brightness
            stars.SetBrightness(sunPitch);
        }

        /// <summary>
        /// Calculates time of day from TOAS and transforms it to a hour.
        /// This function is used for soft transitions.
        /// </summary>
        /// <param name="hour"></param>
        /// <param name="light"></param>
        /// <param name="sun"></param>
        /// <param name="stars"></param>
        public void SetJulianTimeSoft(float hour, LightProperties light, Sun sun, Stars stars)
        {
            // TOAS
            // First (outside this function) the hour is displaced to 0-23.9999, then 0-1
            float hourF = (hour - 6.0f) / 24.0f;
            // The hour maps to a target of (hour − 6)/24, so hour 12 is the sun's peak at 0.25.
            // Each call closes dt/3 of the gap: at dt 0.02 that is about 0.67 % per frame, roughly
            // 63 % of the way after 3 s.
            dayFrac += (hourF - dayFrac) * this.dt/3.0f;
            // dayFrac starts from its previous wrapped value, so day is nonzero only if the eased
            // value leaves 0–1.
            day = FMath.Floor(dayFrac);
            dayFrac = FMath.Remainder(dayFrac); // fraction of day in 0-1
            // Now 0-1 is 0-23
            dayHour = dayFrac * 24.0f;
            dayMinute = FMath.Remainder(dayFrac * 24.0f * 60.0f);
            daySecond = FMath.Remainder(dayFrac * 24.0f * 60.0f * 60.0f);
            // Set sun yaw and pitch
            sunYaw = -dayFrac * FMath.PI * 2.0f;
            sunPitch = FMath.Sin(-sunYaw) * sunMaxPitch;
            // Set lightvector which is used for 3D-items
            light.SetLightProperties(sunPitch, sunYaw);
            // Calc sun texture coordinates
            sun.SetYawPitch(sunPitch, sunYaw, light.lightVec);
            // Test for star brightness
            stars.SetBrightness(sunPitch);
        }

        /// <summary>
        /// Sets time of day directly
        /// </summary>
        /// <param name="hour"></param>
        /// <param name="light"></param>
        /// <param name="sun"></param>
        /// <param name="stars"></param>
        public void SetJulianTime(float hour, float minute, LightProperties light, Sun sun, Stars stars)
        {
            // TOAS
            // First dim down to 0-24
            dayFrac = ((hour-6.0f) + minute/60.0f)/24.0f;
            // 12:30 gives (6 + 0.5)/24 = 0.2708, just past the sun's peak, and dayHour 6.5; an
            // hour before 6 gives a negative fraction and day = −1.
            day = FMath.Floor(dayFrac);
            dayFrac = FMath.Remainder(dayFrac); // fraction of day in 0-1
            // Now 0-1 is 0-23
            dayHour = dayFrac * 24.0f;
            dayMinute = FMath.Remainder(dayFrac * 24.0f * 60.0f);
            daySecond = FMath.Remainder(dayFrac * 24.0f * 60.0f * 60.0f);
            // Set sun yaw and pitch
            sunYaw = -dayFrac * FMath.PI * 2.0f;
            sunPitch = FMath.Sin(-sunYaw) * sunMaxPitch;
            // Set lightvector which is used for 3D-items
            light.SetLightProperties(sunPitch, sunYaw);
            // Calc sun texture coordinates
            sun.SetYawPitch(sunPitch, sunYaw, light.lightVec);
            // Test for star brightness
            stars.SetBrightness(sunPitch);
        }

        /// <summary>
        /// Draws the averaged stats line, the moreInfo line and each queued moreStats line at
        /// 20-pixel steps, but only when DEBUG and editor text display are both on. numMoreStats is
        /// reset even when nothing is drawn, so the queue empties on every call.
        /// </summary>
        public void DisplayStats()
        {         
            if (GameSetup.DEBUG && CoasterEditor.isDisplayText)
            {
                if (isAveraged)
                {
                    font.DrawText(null, statString, new Rectangle(10, 10, 100, 100), DrawTextFormat.NoClip | DrawTextFormat.SingleLine, Color.White);
                }
                font.DrawText(null, moreInfo, new Rectangle(10, 30, 100, 100), DrawTextFormat.NoClip | DrawTextFormat.SingleLine, Color.White);
                // Cleared after drawing, so the info must be set again before the next draw.
                moreInfo = "";
                for (int k = 0; k < numMoreStats; k++)
                {
                    font.DrawText(null, moreStats[k], new Rectangle(10, 50 + k * 20, 100, 100), DrawTextFormat.NoClip | DrawTextFormat.SingleLine, Color.White);
                }
            }
            numMoreStats = 0;
        }

        /// <summary>
        /// Draws editor status text starting at the horizontal centre and a third of the way down,
        /// then a fixed key list near the bottom. It uses the fonts from InitGraphics, and the
        /// layout steps are based on fSizeBS and fSizeBM.
        /// </summary>
        public void DisplayEditorMode(CoasterEditor editor, Coaster coaster)
        {
            ColorValue colvNew = new ColorValue(255, 255, 255, 255);
            System.Drawing.Color colColWhite = System.Drawing.Color.FromArgb(colvNew.ToArgb());
            if(!CoasterEditor.isDisplayText)
                return;
            int startX = GameSetup.windowSizeX / 2; // Top screen displacement
            int startY = GameSetup.windowSizeY / 3; // Top screen displacement
            // Current segment
            fontBoostersSmall.DrawText(null, "Current segment #" + editor.currentSegment.ToString(), startX, startY, colColWhite);
            // Each single line moves startY down 1.5 font heights.
            startY += (int)(this.fSizeBS * 1.5f);

            // Write mode
            fontBoostersMedium.DrawText(null, editor.editorMode.ToString(), startX, startY, colColWhite);
            startY += (int)(this.fSizeBM * 1.5f);
            // IsaStartingpoint?
            if (editor.editorMode == CoasterEditor.EditorMode.Select)
            {
                fontBoostersSmall.DrawText(null, "Is a starting point: " +
                    coaster.segments[editor.currentSegment].isAStartingPoint.ToString() +
                  " (G)", startX, startY, colColWhite);
                startY += (int)(this.fSizeBS * 1.5f);
            }
            // Editor controls
            if (editor.editorMode == CoasterEditor.EditorMode.Placement)
            {
                // Angles are stored in radians and shown in degrees.
                fontBoostersSmall.DrawText(null, "Roll: " + (editor.currentRoll * 180.0f / FMath.PI).ToString("N1") +
                  " Yaw: " + (editor.currentYaw * 180.0f / FMath.PI).ToString("N0") +
                  " Pitch: " + (editor.currentPitch * 180.0f / FMath.PI).ToString("N1") +
                  " degreesPos: " + CommonTasks.VecToStr(coaster.segments[editor.currentSegment].pos, "N1"), startX, startY, colColWhite);
                startY += (int)(this.fSizeBS * 1.5f);
            }
            if (editor.editorMode == CoasterEditor.EditorMode.Icemapping)
            {
                fontBoostersMedium.DrawText(null, editor.icePointDesc[editor.currentIcePoint], startX, startY, colColWhite);
                startY += (int)(this.fSizeBM * 1.5f);        
            }
            if (editor.editorMode == CoasterEditor.EditorMode.Profile)
            {
                fontBoostersSmall.DrawText(null,
                              (editor.currentRadAngle * 180.0f / FMath.PI).ToString("N0") + " degrees at radius " +
                              editor.currentRad.ToString("N0")+
                            "\nneg:"+!coaster.segments[editor.currentSegment].isup+" (L-shift)", 
                            startX, startY, colColWhite);
                startY += (int)(this.fSizeBS * 1.5f);
            }
            if (editor.editorMode == CoasterEditor.EditorMode.GenerateRandom)
            {
                string str;
                str = "nX:" + RandomCoasterData.nX + " (X)" + 
                      "\nnZ:" + RandomCoasterData.nZ + " (Z)" + 
                      "\nnSegments:" + RandomCoasterData.nSegments + " (N)" + 
                      "\nstartPosition:" + CommonTasks.VecToStr(RandomCoasterData.startPosition,"N0") +" (S)"+ 
                      "\nisFollowGround:" + RandomCoasterData.isFollowGround + " (G)" + 
                      "\nisUseCenterPoint:" + RandomCoasterData.isUseCenterPoint + " (C)" + 
                      "\nF7 - Generate new Coaster";
                fontBoostersSmall.DrawText(null, str, startX, startY, colColWhite);
                // Multi-line blocks advance seven line heights, whatever their actual line count.
                startY += (int)((this.fSizeBS * 1.5f)*7.0f);
            }
            if (editor.editorMode == CoasterEditor.EditorMode.SmoothCoaster)
            {
                string str;
                str = "Smooth factor:" + RandomCoasterData.smoothFactor.ToString("N2") + 
                    "(X)\nMax nZ:" + RandomCoasterData.maxNz + " (Z)" + 
                    "\nMin nZ for segment:" + RandomCoasterData.minNz + "(N)\nF7 - Smooth coaster\n" +
                    "Number of total Z in coaster: " + coaster.nNz +
                    "\nZ in segment: " + coaster.segments[editor.currentSegment].nZ + "\n";
                fontBoostersSmall.DrawText(null, str, startX, startY, colColWhite);
                startY += (int)((this.fSizeBS * 1.5f) * 7.0f);
            }
            if (editor.editorMode == CoasterEditor.EditorMode.ProfileEdit)
            {
                string str;
                str = 
                    "Point #" + editor.currentProfileI.ToString("N0") + 
                    "(N/M/wheel)\nx: " + coaster.segments[editor.currentSegment].x[editor.currentProfileI].ToString("N2") +
                    "\ny: " + coaster.segments[editor.currentSegment].y[editor.currentProfileI].ToString("N2") +
                "\nspace to reset, C to copy profile, V to paste profile\n";
                fontBoostersSmall.DrawText(null, str, startX, startY, colColWhite);
                startY += (int)((fSizeBS * 1.5f) * 7.0f);
            }
            if (editor.editorMode == CoasterEditor.EditorMode.TextureEdit)
            {
                string str;
                if (coaster.segments[editor.currentSegment].isLastSegment)
                {
                    str = "No texture on last segment!";
                }
                else
                {
                    string str0, str1;
                    // Index 1 of railingsT is shown as the left railing and index 0 as the right;
                    // a null entry prints "(none)".
                    if (coaster.railingsT[editor.currentSegment, 1] != null)
                    {
                        str0 = "\nLeft Railing: " + coaster.railingsT[editor.currentSegment, 1].textureFilename + " (I)";
                    }
                    else str0 = "\nLeft Railing: (none)";
                    if (coaster.railingsT[editor.currentSegment, 0] != null)
                    {
                        str1 = "\nRight Railing: " + coaster.railingsT[editor.currentSegment, 0].textureFilename + " (O)";
                    }
                    else str1 = "\nRight Railing: (none)";

                    str = "Surface Tex: " + coaster.segments[editor.currentSegment].textureFilenames[0] + " (T)\n" +
                        "Surface Glosstex: " + coaster.segments[editor.currentSegment].textureFilenames[1] + " (Y)\n" +
                        "Surface Secondtex: " + coaster.segments[editor.currentSegment].textureFilenames[2] + " (U)" +
                        str0 + str1 +
                        "\nX-scale: " + coaster.segments[editor.currentSegment].textureScaleArgX.ToString("N1") + " (H)" +
                        "\nZ-scale: " + coaster.segments[editor.currentSegment].textureScaleArgZ.ToString("N1") + " (J)" +
                        "\nFit texture: " + coaster.segments[editor.currentSegment].isFitTexture + " (Numpad 0)" +
                        "\nTransparent texture: " + coaster.segments[editor.currentSegment].isTransparent + " (G)" +
                        "\nMaterial type: " + coaster.segments[editor.currentSegment].surfaceMaterialType.ToString() + " (K/L)" +
                        "\nCopy: leftCtrl+C. Paste: leftCtrl+V. Paste ALL segs: leftCtrl+leftShift+V";
                }
                fontBoostersSmall.DrawText(null, str, startX, startY, colColWhite);
                startY += (int)((fSizeBS * 1.5f) * 7.0f);
            }
            // Listfilename
            int info = (int)(this.fSizeBS * 1.5f) * 7;
            // The key list's height is (int)(fSizeBS·1.5)·7: a 600-pixel window gives fSizeBS 9,
            // (int)13.5 = 13 and 13·7 = 91, so the block starts 91 pixels above the bottom edge.
            string infoText = "Coaster filename: " + coaster.filename +
                "\n" + editor.viewMode.ToString() +" view. NumPad1/2 to toggle railing. HOME/END goto start/end.\n"+
                "F5-Save, F6-Load\n"+
                "Camera movement: A, D, W, S, R, F, Z, X, Arrow keys\n"+
                "View-mode: F1 - Along, F2 - Top, F3 - Free\n"+
                "Num keys: 1 - Select, 2 - Place, 3 - Curv, 4 - Ice, 5 - Move all, 6 - Generate, 7 - Smooth, 8 - Profile, 9 - Tex";
            // Drawn twice, first one pixel right and down in dark red and then in light blue,
            // which gives a shadow behind the text.
            fontBoostersSmall.DrawText(null, infoText, 21, GameSetup.windowSizeY - info + 1, System.Drawing.Color.DarkRed);
            fontBoostersSmall.DrawText(null, infoText, 20, GameSetup.windowSizeY - info, System.Drawing.Color.LightBlue);

        }

        public void Counter1SecBip(float phase)
        {
        }

        /// <summary>
        /// Draws the start panel, the start countdown and the restart warning from the state that
        /// UpdateCounter and QueryCounter left, and draws nothing during a zoom-out event.
        /// </summary>
        public void DisplayCountdown(Device device, Camera camera, LightProperties light)
        {
            if (isZoomOutEvent) return;
            if (isStartInfo)
            {
                float yPos = 0.1f;
                for (int k = 0; k <= infoStartTextCounter; k++)
                {
                    // Index numStartInfoTexts is the timing slot from UpdateCounter, not a real
                    // line.
                    if (k != numStartInfoTexts)
                    {
                        float sizeFactor = 0.07f;
                        if (k == 0) sizeFactor = 0.08f;
                        float sizeText = sizeFactor; 
                        float alpha = 1.0f;
                        float reducer = 0.0f;
                        float onePart = 1.0f - reducer;
                        if (infoStartTextDisplayTime[k] > reducer)
                        {
                            // reducer is 0, so size = displayTime·0.3 + base and alpha = (1 −
                            // displayTime)². For displayTime 0.5 on a normal line, size is 0.22
                            // and alpha 0.25 (63 of 255); a line at rest (0) has the base size and
                            // full opacity.
                            sizeText = ((infoStartTextDisplayTime[k] - reducer) / onePart) * 0.3f + sizeFactor;
                            alpha = FMath.Sq(1.0f-((infoStartTextDisplayTime[k] - reducer) / onePart));
                        }

                        textStartInfo[k].SetSize(sizeText);
                        // Centres horizontally and centres vertically on yPos. yPos advances by
                        // the base size times the line's spacing factor, not by the animated size,
                        // so growing lines do not push the others.
                        textStartInfo[k].DrawText((1.0f - textStartInfo[k].sizeX) / 2.0f, yPos-textStartInfo[k].sizeY/2.0f, CommonTasks.ColorFromRGBA(255, 255, 255, (int)(alpha * 255.0f)), sizeText, false, camera, light, this, device);
                        yPos += sizeFactor * infoStartTextSizeArg[k];
                    }
                }
                if (isInfoStartTextsDisplayed)
                {
                    // Brightness pulses between 0 and 1 with a period of 2π/5, about 1.26 s.
                    float blink = (FMath.Sin(timeSecs*5.0f) * 0.5f + 0.5f);
                    textPressToContinue.SetSize(0.05f);
                    textPressToContinue.DrawText((1.0f - textPressToContinue.sizeX) / 2.0f, 0.9f, CommonTasks.ColorFromRGBA(blink, blink, blink, 1.0f), 0.05f, false, camera, light, this, device);
                }
            }
            if (startCountdown > 0.0f)
            {

                // The number grows as the count falls, from 0.2175 at 3.8 to 0.3125 at 0. It fades
                // in from 3.5: alpha is 0 at 3.8, so the rounded "4" is not visible, and reaches
                // full opacity at 0.
                float size = 0.2f + (4.5f - startCountdown) * 0.025f;
                float alpha = System.Math.Max(0.0f, (3.5f - startCountdown) / 3.5f);
                textCountDown.SetSize(size);
                textCountDown.DrawText((1.0f - textCountDown.sizeX) / 2.0f,
                    (1.0f - textCountDown.sizeY) / 2.0f,
                    CommonTasks.ColorFromRGBA(255, 255, 255, (int)(255.0f * alpha)), size, false, camera, light, this, device);
            }

            // Write lost ball on screen
            if (isLosingBall)
            {
                
                if (losingCountdown < 3.0f)
                {
                    // The warning goes from transparent at 3 s to opaque red at 0.
                    int warningAlpha = (int)((1.0f - losingCountdown/3.0f) * 255.0f);
                    System.Drawing.Color losingColor = CommonTasks.ColorFromRGBA(255, 0, 0, warningAlpha);
                    // The line's vertical position, moved down below the "RESTART" line.
                    float lineY = 0.35f;
                    textInfo2.SetSize(0.1f);
                    textInfo2.DrawText((1.0f - textInfo2.sizeX) / 2.0f, lineY, losingColor, 0.1f, false, camera, light, this, device);
                    lineY += textInfo2.sizeY * 1.02f;

                    float size = 0.2f;
                    textCountDown.SetSize(size);
                    textCountDown.DrawText((1.0f - textCountDown.sizeX) / 2.0f, lineY, losingColor, size, false, camera, light, this, device);
                }
            }
        }

        /// <summary>
        /// Draws the in-play HUD. Pick-up messages, times, help, rpm, gears, wrong-way, laps and
        /// pick-up counts appear only outside slow-down and the start panel, while the energy block
        /// appears whenever the start panel is off. It also consumes rollinProp.isTimeAwarded and
        /// turns it into a 2 s flash.
        /// </summary>
        public void DisplayScore(Device device, RollinProp rollinProp, JoystickHandler joystick, bool isWrongDirection, Level currentLevel, PlayerBall ball, Camera camera, LightProperties light, bool isInPlay)
        {
            ColorValue colv = new ColorValue(70, 130, 180, 255);
            System.Drawing.Color colColAltWhite = System.Drawing.Color.FromArgb(colv.ToArgb());

            // Both colours here come from the same ColorValue.
            System.Drawing.Color colColWhite = System.Drawing.Color.FromArgb(colv.ToArgb());
            // Textcolor for time
            System.Drawing.Color colColTime = colColWhite;
            // Draw pick-up message
            if (!isTimeSlowDown && !isStartInfo)
            {
                System.Drawing.Color colPickUp;
                // Each live slot fades over its 4 s life: timeToGo runs from 1 to 0, the colour
                // blends from the message colour toward the fog colour, alpha falls from 0.5 to 0,
                // and the size grows from 0.1 to 0.2.
                for (int k = 0; k < pickUpTextObj.Length; k++)
                {
                    // pickup message expired?
                    if (pickUpMsgExpTime[k] > timeSecs)
                    {
                        float timeToGo = (pickUpMsgExpTime[k] - timeSecs) / 4.0f;

                        colPickUp = CommonTasks.ColorFromRGBA(
                            (pickUpMsgColv[k].Red * timeToGo
                            + (1.0f - timeToGo) * GameSetup.fogColor.Red),
                            (pickUpMsgColv[k].Green * timeToGo
                            + (1.0f - timeToGo) * GameSetup.fogColor.Green),
                            (pickUpMsgColv[k].Blue * timeToGo
                            + (1.0f - timeToGo) * GameSetup.fogColor.Blue),
                            timeToGo * 0.5f);

                        if (pickUpMoveStyle[k] == 0)
                        {
                            // With a y speed of −1, the vertical position is 0.8 at the start,
                            // 0.05 halfway and −0.2 at the end, so the text rises and leaves the
                            // top while x drifts from the centre by the x speed. Only move style 0
                            // is drawn.
                            pickUpTextObj[k].DrawText(0.5f + (1.0f - timeToGo) * pickUpTxtSpeed[k].X,
                                FMath.Sq((1.0f - timeToGo) * pickUpTxtSpeed[k].Y + 1.0f) - 0.2f,
                                colPickUp, (1.0f - timeToGo) * 0.1f + 0.1f,
                                false, camera, light, this, device);
                        }
                    }
                }
                // Write level time on screen
                if (currentLevel.isCountDown)
                {                    
                    // Time awarded, change color
                    if (rollinProp.isTimeAwarded)
                    {
                        // The award is consumed here, so each award triggers one flash.
                        this.timeFlashTime = 2.0f;
                        rollinProp.isTimeAwarded = false;
                    }
                    // Low time?
                    if (rollinProp.levelTime < 10.0f)
                    {
                        // Under 10 s the time turns dark red. Between 5 and 10 s it lightens only
                        // while scoreFlashTimeCounter is under 0.1; under 5 s its green and blue
                        // follow scoreFlashTimeCounter / 0.2.
                        colColTime = System.Drawing.Color.DarkRed;
                        scoreFlashTimeCounter += dt;
                        if (rollinProp.levelTime > 5.0f)
                        {
                            if (scoreFlashTimeCounter < 0.1f)
                            {
                                float alpha2 = scoreFlashTimeCounter / 0.1f;
                                ColorValue colv2 = new ColorValue(1.0f, alpha2, alpha2);
                                colColTime = System.Drawing.Color.FromArgb(colv2.ToArgb());
                            }                            
                        }
                        else 
                        {
                            float alpha2 = scoreFlashTimeCounter / 0.2f;
                            ColorValue colv2 = new ColorValue(1.0f, alpha2, alpha2);
                            colColTime = System.Drawing.Color.FromArgb(colv2.ToArgb());
                        }
                    }
                    if (timeFlashTime > 0.0f)
                    {
                        timeFlashTime -= dt;
                        // Taking the fractional part makes two ramps from 1 to 0 over the 2 s;
                        // with 1.75 s left the colour is (0.75, 1, 0.75), a pale green.
                        float alpha2 = FMath.Remainder(timeFlashTime);
                        ColorValue colv2 = new ColorValue(alpha2, 1.0f, alpha2);
                        colColTime = System.Drawing.Color.FromArgb(colv2.ToArgb());
                    }
                }
                if (currentLevel.indexNum == 87804)
                    textTime.DrawText(0.35f, 0.0f, colColTime, 0.08f, false, camera, light, this, device);
                else
                {
                    if (currentLevel.isCountDown)
                        textTime.DrawText(0.45f, 0.0f, colColTime, 0.15f, false, camera, light, this, device);
                    textTimeTotalInfo.DrawText(0.7f, 0.0f, colColTime, 0.03f, false, camera, light, this, device);
                    textTimeTotal.DrawText(0.7f, textTimeTotalInfo.sizeY * 0.9f, colColTime, 0.06f, false, camera, light, this, device);
                    textTimeTotalOldRecord.DrawText(0.7f, textTimeTotalInfo.sizeY * 0.9f+textTimeTotal.sizeY*1.0f, colColTime, 0.03f, false, camera, light, this, device);
                }
                //////////////////////////////////////////////
                // Draw help text
                if (helpTextDisplayTime < 6.0f && isInPlay)
                {
                    System.Drawing.Color colRed = CommonTasks.ColorFromRGBA(colv.Red, colv.Green, colv.Blue, 0.9f);
                    textHelp.SetSize(0.07f);
                    textHelp.DrawText((1.0f - textHelp.sizeX) / 2.0f, 0.14f, colRed, 0.07f, false, camera, light, this, device);
                }
                if (isInPlay)
                {
                    textPressEsc.SetSize(0.03f);
                    textPressEsc.DrawText(0.01f, 0.96f - textPressEsc.sizeY, colColAltWhite, 0.03f, false, camera, light, this, device);
                }
                ////////////////////////////////////
                // Draw infotext
                textRpm0.DrawText(0.9f, 0.0f , colColAltWhite , 0.05f, false, camera, light, this, device);
                textRpm1.DrawText(0.9f, textRpm0.sizeY * 0.9f, colColAltWhite, 0.1f, false, camera, light, this, device);

                float gearAdd = 0.0f;
                if (this.isDrawGears)
                {
                    // gearAdd stacks rows downward from the top, each row moving by 0.9 of the
                    // previous text height.
                    textGears0.DrawText(0.8f, gearAdd, colColAltWhite, 0.05f, false, camera, light, this, device);
                    gearAdd += textGears0.sizeY*0.9f;
                    textGears1.DrawText(0.8f, gearAdd, colColAltWhite, 0.1f, false, camera, light, this, device);
                    gearAdd += textGears1.sizeY*0.9f;
                    if (isGearDown)
                    {
                        // The prompt's scale cycles from 0.05 to 0.15 four times a second for gear
                        // down and once a second for gear up, centred at x = 0.8 and y = gearAdd +
                        // 0.025.
                        float s = 0.05f + FMath.Remainder(timeSecs * 4.0f) * 0.1f;
                        textGearDown.SetSize(s);
                        textGearDown.DrawText(0.8f - textGearDown.sizeX / 2.0f, gearAdd + 0.025f - s/2.0f, System.Drawing.Color.Red, s, false, camera, light, this, device);
                    }
                    if (isGearUp)
                    {
                        float s = 0.05f + FMath.Remainder(timeSecs) * 0.1f;
                        textGearUp.SetSize(s);
                        textGearUp.DrawText(0.8f - textGearUp.sizeX/ 2.0f, gearAdd+0.025f - s/2.0f, System.Drawing.Color.Green, s, false, camera, light, this, device);
                    }
                }

                if (isWrongDirection && isInPlay)
                {
                    // Shown only after UpdateCounter's 1 s delay has run out.
                    if (this.wrongDirTimeUntilDisplay < 0.0f)
                    {
                        float size = 0.12f;
                        textInfo1.SetSize(size);
                        textInfo1.DrawText((1.0f - textInfo1.sizeX) / 2.0f,
                            0.25f, System.Drawing.Color.Red, size, false, camera, light, this, device);
                    }
                }
                float posX = 0.2f;
                if (currentLevel.laps > 1)
                {
                    gearAdd = 0.0f;
                    textLaps0.DrawText(posX, gearAdd, colColAltWhite, 0.05f, false, camera, light, this, device);
                    gearAdd += textLaps0.sizeY * 0.9f;
                    textLaps1.DrawText(posX, gearAdd, colColAltWhite, 0.1f, false, camera, light, this, device);
                    // The "/laps" part starts right after the width of the lap number.
                    posX += textLaps1.sizeX;
                    textLaps2.DrawText(posX, gearAdd, colColAltWhite, 0.05f, false, camera, light, this, device);
                }

                posX = 0.3f;
                if (currentLevel.starsToPick > 1 || currentLevel.starsToPickGold > 1)
                {
                    gearAdd = 0.0f;
                    textStars0.DrawText(posX, gearAdd, colColAltWhite, 0.05f, false, camera, light, this, device);
                    gearAdd += textStars0.sizeY * 0.9f;
                    textStars1.DrawText(posX, gearAdd, colColAltWhite, 0.1f, false, camera, light, this, device);
                    gearAdd += textStars1.sizeY * 0.3f;
                    posX += textStars1.sizeX;
                    textStars2.DrawText(posX, gearAdd, colColAltWhite, 0.03f, false, camera, light, this, device);
                }
            }
            if (!isStartInfo)
            {
                // Draw boosters text objects
                float shine = rollinProp.energy;
                // Energy 100 fills the small stage and 1000 the large one. Energy 550 gives
                // shineSmall 1 and shineLarge 0.5, alpha 50 + 128 + 64 = 242, colour (255, 216,
                // 114) and size 0.8, which then pulses ±20 % with sin(timeSecs).
                float shineSmall = CommonTasks.Saturate(shine / 100.0f);
                float shineLarge = CommonTasks.Saturate((shine - 100.0f) / 900.0f);
                float colorAlpha = 50.0f + shineSmall * 128.0f + shineLarge * 128.0f;
                // Both stages full would give 306, so alpha is capped at 255.
                if (colorAlpha > 255.0f) colorAlpha = 255.0f;
                System.Drawing.Color colEnergySysmbol = CommonTasks.ColorFromRGBA(
                  (int)(130.0f * (1.0f - shineSmall) + 255.0f * shineSmall),
                  (int)(52.0f * (1.0f - shineSmall) + 178.0f * shineSmall + 77.0f * shineLarge),
                  (int)(62.0f * (1.0f - shineSmall) + 2.0f * shineSmall + 225.0f * shineLarge),
                  (int)colorAlpha);
                float fontSize = 0.2f + shineSmall * 0.2f + shineLarge * 0.8f;
                fontSize = fontSize * (FMath.Sin(this.timeSecs) * 0.2f + 1.0f);
                this.textEnergySymbol.SetSize(fontSize);
                textEnergySymbol.DrawText(0.03f - textEnergySymbol.sizeX / 2.0f, 0.07f - textEnergySymbol.sizeY * 0.3f,
                    colEnergySysmbol, fontSize, false, camera, light, this, device);
                float gearAdd = 0.0f;
                textEnergy0.DrawText(0.0f, gearAdd, colColAltWhite, 0.05f, false, camera, light, this, device);
                gearAdd += textEnergy0.sizeY*0.9f;
                textEnergy1.DrawText(0.0f, gearAdd, colColAltWhite, 0.1f, false, camera, light, this, device);
            }
        }

        /// <summary>
        /// Advances the level time by scaled dt, down for countdown levels and up otherwise, but
        /// only after the start panel has closed and the countdown has passed 0.5 s. The caller
        /// stores the returned value: 30 s left at dt 0.02 gives 29.98.
        /// </summary>
        public float CountLevelTime(float score, Level currentLevel)
        {
            // Count level-score
            if (!isStartCountdown && !isStartInfo) // NOT to start!
            {
                // countdown
                if (currentLevel.isCountDown)
                    score -= dt;
                else // ...or up!
                    score += dt;
            }
            return score;
        }

        /// <summary>
        /// Uses the same gating as CountLevelTime but always counts up.
        /// </summary>
        public float CountLevelTimeTotal(float timeTotal)
        {
            // Count level-score
            if (!isStartCountdown && !isStartInfo) // NOT to start!
            {
                timeTotal += dt;
            }
            return timeTotal;
        }

        /// <summary>
        /// Writes into the slot at pickUpArrayPointer and overwrites whatever was there, so with
        /// more than 30 live messages the oldest disappears early. Each message lives 4 s of
        /// timeSecs, drifts sideways at −1 to 1 and upward at 0.5 to 1, and keeps only the RGB of
        /// the given colour.
        /// </summary>
        public void AddPickUpMessage(string msg, ColorValue colv, Random random)
        {
            pickUpTextObj[pickUpArrayPointer].SetText(msg);
            pickUpMsgExpTime[pickUpArrayPointer] = timeSecs + 4.0f;
            float xSpeed = 0;
            float ySpeed = 0;
            xSpeed = (float)random.NextDouble() * 2.0f - 1.0f;
            ySpeed = (float)random.NextDouble() * 0.5f + 0.5f;
            // Stored negative so that DisplayScore's squared y formula moves the text upward.
            pickUpTxtSpeed[pickUpArrayPointer] = new Vector2(xSpeed, -ySpeed);
            pickUpMsgColv[pickUpArrayPointer] = new ColorValue(colv.Red,colv.Green,colv.Blue);             
            pickUpArrayPointer++;
            if (pickUpArrayPointer >= pickUpTextObj.Length)
                pickUpArrayPointer = 0;
        }

        /// <summary>
        /// Marks every pick-up slot as expired by setting its expiry 100 s in the past, so
        /// DisplayScore draws none of them; quitLevelIn and displayEndCreditsCounter go to −1.
        /// </summary>
        public void ResetAtLevelStart()
        {
            pickUpArrayPointer = 0;
            for (int k = 0; k < pickUpMsgExpTime.Length; k++) pickUpMsgExpTime[k] = timeSecs - 100.0f;
            isLosingBall = false;
            this.progressdotPos = 0.0f;
            this.quitLevelIn = -1.0f;
            displayEndCreditsCounter = -1.0f;
        }

        /// <summary>
        /// Draws the bar along the bottom edge and the dot on top of it.
        /// </summary>
        public void DisplayProgress(float progress, ButtonImg progressbar, ButtonImg progressdot, Device device, Camera camera, LightProperties light, Texture emptyTex)
        {
            progressbar.RenderButton(device, 0.01f, 0.99f - progressbar.sizeY, Color.Black, false, null, null, -1, this, camera, light);
            // A low-pass filter toward progress. For example, at dt = 0.02 the dot moves 2 % of the
            // remaining distance each frame.
            this.progressdotPos = this.progressdotPos * (1.0f - dt) + progress * dt;
            // progressdotPos 0–1 maps to a dot centre at x 0.01–0.99, so progress 0.5 puts the
            // centre at 0.5; the dot is also centred vertically on the bar.
            progressdot.RenderButton(device, this.progressdotPos*0.98f+0.01f - progressdot.sizeX / 2.0f, 0.99f - progressbar.sizeY - (progressdot.sizeY - progressbar.sizeY) / 2.0f, Color.Black, false, emptyTex, emptyTex, -1, this, camera, light);
        }
        /// <summary>
        /// Draws the two end-of-game lines chosen by UpdateCounter, centred horizontally at heights
        /// 0.30 and 0.37.
        /// </summary>
        public void DisplayEndOfGameText(Device device, Camera camera, LightProperties light)
        {
            ColorValue colv = new ColorValue(70, 130, 180, 255);
            System.Drawing.Color colColAltWhite = System.Drawing.Color.FromArgb(colv.ToArgb());

            textEndOfGame0.DrawText((1.0f - textEndOfGame0.sizeX) / 2.0f, 0.30f, colColAltWhite, 0.07f, false, camera, light, this, device);
            textEndOfGame1.DrawText((1.0f - textEndOfGame1.sizeX) / 2.0f, 0.37f, colColAltWhite, 0.05f, false, camera, light, this, device);

        }
    }
}
