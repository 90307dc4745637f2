using System;
using Microsoft.DirectX;
using Microsoft.DirectX.DirectSound;
using Microsoft.DirectX.Direct3D;
using System.IO;
using System.Windows.Forms;

namespace RollinCoaster {
    /// <summary>
    /// Holds global defaults that other code reads and changes directly. Static initializers run in
    /// textual order, so derived fields such as isWantFullscreen, fullScreenXWanted, aspect and
    /// setupFilename must stay below the fields they use.
    /// </summary>
    public static class GameSetup {
        // whether to not to load setup file
        public static bool isLoadSetup = true;
        // should not load window mode
        public static bool isNoLoadWindowed = false;
        // should not load screen size
        public static bool isNoLoadScreenSize = false;

        // use safe setup advanced options when loading setup
        public static bool isSafeSetup = false;
        public static bool DEBUG = false;
        // path to executable
        public static string executablePath = Application.StartupPath;
        // path to .fx files
        public static string effectPath = @"effects";
        // path to wav files
        public static string audioPath = @"audio";
        // path to textures
        public static string texturePath = @"textures";
        // path to coasters
        public static string coasterPath = @"coasters";
        // path to player data
        public static string playerPath = @"data";
        // path to player data
        public static string levelsPath = @"levels";
        // path to art stuff
        public static string artPath = @"art";

        // whether to work in windowed mode
        public static bool isWindowed = true;
        // whether to draw normals (per vertex of primitive)
        public static bool isSmoothNormals = true;
        // whether to draw statistics
        public static bool isDisplayStats = true;
        // whether to use video sync
        public static bool isVideoSync = false;
        // whether to use hw vertex processing
        public static bool isUseHardwareProcessing = true;
        // whether to use iteration while testing for glow/no glow
        public static bool useIteration = true;
        // whether we wanna do fullscreen or not
        public static bool isWantFullscreen = !isWindowed;
        // whether to use the mini setup when far away
        public static bool isUseMini = true;
        // ForceFeedback gain
        public static int FFGain = 10000;
        // whether to use ForceFeedback
        public static bool isUseForceFeedback = true;
        // mouse sensitivity grade
        public static Grade mouseSensitivityLevel = Grade.Low;
        // mouse sensitivity values
        public static float[] mouseSensitivity = {0.04f, 0.06f, 0.08f, 0.10f, 0.12f};
        // we are in game menu
        public static bool isMenuMode = true;
        // to keep track of how many times played during this session
        public static int timesPlayedThisSession = 0;
        // theoretically how good is the computer's performance
        public static Grade computerPerformance = Grade.High;
        // whether to auto detect performance - else it is set in setup
        public static bool isAutoDetectPerformance = true;
        // window width
        public static int windowSizeX = 1024;
        // window height
        public static int windowSizeY = 768;
        // full screen width
        public static int fullScreenX = 800;
        // full screen height
        public static int fullScreenY = 600;
        // full screen width wanted
        public static int fullScreenXWanted = fullScreenX;
        // full screen height wanted
        public static int fullScreenYWanted = fullScreenY;
        // refreshrate in fullscreen
        public static int fullScreenRefreshRate = 75;
        // refreshrate in fullscreen wanted
        public static int fullScreenRefreshRateWanted = fullScreenRefreshRate;
        // aspect ratio
        public static float aspect = windowSizeX / (float)windowSizeY;
        // default normal velocity of player
        public static float speed = 200;
        // default rotation rate of left/right
        public static float turnSpeed = FMath.PI / 2;
        // default rotation rate of up/down
        public static float pitchSpeed = FMath.PI / 10;
        // default rotation rate left/right
        public static float rollSpeed = FMath.PI / 4;

        // whether to play background music
        public static bool isMusic = true;
        // music volume (not used)
        public static int volumeMusic = 100;
        // sfx volume (not used)
        public static int volumeSFX = 100;
        // whether to display help texts on start
        public static bool isShowHelpTexts = true;
        // whether to display help texts only once
        public static bool isShowHelpTextsOnlyOnce = false;
        // whether to display level info texts
        public static bool isShowLevelInfoInHelp = true;
        // whether to use realistic physics
        public static bool isUseRealisticPhysics = false;
        // whether to use joystick input
        public static bool isUseJoystick = true;
        // whether to use keyboard input
        public static bool isUseKeyboard = true;
        // whether to use mouse input
        public static bool isUseMouse = true;

        // whether to use joystick input in menue
        public static bool isUseMenuJoystick = true;
        // whether to use keyboard input in menue
        public static bool isUseMenuKeyboard = true;
        // whether to use mouse input in menue
        public static bool isUseMenuMouse = true;

        // whether to draw ground
        public static bool isDrawGround = true;
        // whether to draw distant terrain
        public static bool isDistantTerrain = true;
        // whether to draw grass
        public static bool isDrawGrass = false;
        // whether to draw snow
        public static bool isSnowing = false;
        // whether to draw sky
        public static bool isSky = true;
        // whether to draw stars
        public static bool isStars = true;
        // whether to draw lake
        public static bool isLake = true;
        // whether to draw coaster
        public static bool isCoaster = true;
        // whether to draw player
        public static bool isPlayerBall = true;
        // whether to draw torus for ball
        public static bool isBallTorus = true;
        // whether to draw dust effects
        public static bool isDust = true;
        // whether to draw rail spark effects
        public static bool isRailsparks = true;
        // whether to draw powerup balls
        public static bool isPowerUps = true;
        // whether to display score in HUD
        public static bool isDisplayScore = true;
        // whether to create animation
        public static bool isScreenPass = false;

        // whether to draw the sun
        public static bool isSun = true;
        // whether to draw stones
        public static bool isStones = true;
        // whether to draw smoke
        public static bool isSmoke = true;
        // whether to draw lava flames
        public static bool isLavaFlame = true;
        // points on each gear curve of BallGear; at least one more than the longest curve, for the (100, 0) filler
        public static int maxNumGearDataPoints = 6;

        /// <summary>
        /// The values are stored as Int32 in the setup file, so their numbers must stay stable.
        /// </summary>
        public enum Grade {
            Min = 0,
            Low = 1,
            Mid = 2,
            High = 3,
            Max = 4
        };


        // world specific values

        // fog start
        public static float fogStart = 8000.0f;
        // fog end
        public static float fogRange = 16000.0f;
        // fog color
        public static ColorValue fogColor = new ColorValue( 127, 151, 189 );
        // fog max value
        public static float fogMaxRange = 16000.0f;
        public static float useMiniDistance = 2000.0f;

        public static ColorValue lightAmbient = new ColorValue( 0.4f, 0.4f, 0.4f );
        public static ColorValue lightDiffuse = new ColorValue( 0.8f, 0.8f, 0.8f );
        public static ColorValue lightSpecular = new ColorValue( 1.0f, 0.95f, 0.9f );

        public static float sunPitch = 20.0f;
        public static float sunYaw = 180.0f;

        // worldmap height acording to levelmap
        public static float worldMapHeight = 40.0f;
        // factor to make the world higher than the levelmap generated height
        public static float worldMapSizeFactor = 3.0f;
        // worldmap height for current level  (set in gamesound.load)
        public static float currentLevelMapHeight = 0.0f;

        public static string worldMapFilename = "volcanoisland.png";

        public static float worldXSize = 5000.0f;
        public static float worldZSize = 5000.0f;
        public static float worldHeight = -1.0f;

        // Deze functie krijg de berekende hoogte van de map binnen en 
        // vermenigvuldigd deze met de worldmapheight en berekend met behulp van
        // deze vermenigvuldiging en de worldmapsizeFactor de worldMapHeight
        public static float GetWorldHeight( float mapSize )
        {
            // Scales a map height in the range 0 to 255 by worldMapHeight and worldMapSizeFactor.
            // For example, 255 * 40 / 255 * 3 = 120, and 127.5 gives 60. The result is also stored
            // in currentLevelMapHeight, so calling this changes global state as well as returning
            // a value.
            currentLevelMapHeight = mapSize* worldMapHeight / 255f * worldMapSizeFactor;
            return currentLevelMapHeight;
        }

        // start position of player
        // (dont add/subtract, overwritten by game or editor)
        public static Vector3 startPosition =
          new Vector3(worldXSize / 2.0f, 0.0f, worldZSize / 2.0f);

        // size of World Grid (Square)
        public static int worldSubGridSize = 16;

        // in A per square meter of world
        public static float numberOfGrassFinsPerM2 = 0.001f;
        // how far from player should grass be drawn
        public static float grassLimit = 50.0f;
        // used for scaling the position where the
        // player is located to the dimensions of the
        // darkmap texture in Effect2DVertex shader
        public static float grassScalingFactor = 8.0f;

        public static int numberOfSnowingParticles = 2000;
        // velocity vector of snow particles
        public static Vector3 snowingVelocity =
          new Vector3( 0.4f, -3.0f, 0.4f );
        // acceleration vector of snow particles
        public static Vector3 snowingAcceleration =
          new Vector3( 0.0f, 0.0f, 0.0f );

        // massive waterheight here is the configuration of the current level
        public static float waterHeight = 10.0f;
        // kind of our epsilon, in order not to draw water behind terrain
        // due to lack of precision of float values
        public static float waterHeightDivider = 20.0f;

        // number of power up balls in a train's carriages
        public static int numPowerUpsInSegment = 3;

        public static bool isGenerateRandomCoaster = true;

        public static string coasterFilename = "c1.coaster";

        // whether to not to show the intro
        public static bool isShowIntro = true;

        // path of the setup file
        public  static string setupFilename =
          executablePath + "/" + playerPath + "/setup.bin";


        // saves setup file
        public static void SaveSetup( string filename, JoystickHandler joystick,
          MouseKeyboardHandler mouse )
        {
            try 
            {
                // delete old file (only one backup)
                if (System.IO.File.Exists(filename)) 
                {
                    // Only one backup is kept. An existing .old file is deleted so that the move
                    // can take its name.
                    if (System.IO.File.Exists(filename + ".old")) System.IO.File.Delete(filename + ".old");
                    // The current file is moved out of the way because the create below uses
                    // FileMode.CreateNew, which throws if the file still exists.
                    System.IO.File.Move(filename,filename + ".old");
                }
            } catch (Exception) 
            {
                // file does not exist
            }

            System.IO.FileStream fileHandle;
            try 
            {
                // If the move above failed, the file still exists and this throws. The setup is
                // then not saved and the user sees a message.
                fileHandle = new System.IO.FileStream(filename, System.IO.FileMode.CreateNew);
            } catch (Exception e) 
            {
                MessageBox.Show("Error while trying to create file: " + e.Message +
                  "\nUnable to save setup data");
                return;
            }

            // file stream successfully created
            System.IO.BinaryWriter write = new System.IO.BinaryWriter(fileHandle);

            // write all important data into file
            try 
            {
                // The field order here is the file format. LoadSetup reads the same fields in the
                // same order with the same types, so any change must be made in both methods, or
                // older setup files will be read out of step. This first flag is written but
                // LoadSetup reads and discards it.
                write.Write(!isWantFullscreen);
                write.Write(isWindowed);
                write.Write(isVideoSync);
                write.Write(isUseHardwareProcessing);
                write.Write(isUseMini);
                write.Write(FFGain);
                write.Write(isUseForceFeedback);
                // The three wanted values come before the three active ones. LoadSetup puts the
                // wanted size and refresh rate into fullScreenX, fullScreenY and
                // fullScreenRefreshRate, then skips the three active values.
                write.Write(fullScreenXWanted);    
                write.Write(fullScreenYWanted);    
                write.Write(fullScreenRefreshRateWanted);
                write.Write(fullScreenX);
                write.Write(fullScreenY);
                write.Write(fullScreenRefreshRate);
                write.Write(isMusic);
                write.Write(isUseJoystick);
                write.Write(isUseKeyboard);
                write.Write(isUseMouse);
                write.Write(fogMaxRange);
                write.Write(isShowHelpTexts);
                write.Write(isShowHelpTextsOnlyOnce);
                write.Write(isShowLevelInfoInHelp);
                // Enums are stored as their Int32 values and cast back on load. Renumbering Grade
                // changes the meaning of saved files.
                write.Write((int)mouseSensitivityLevel);
                write.Write((int)computerPerformance);
                write.Write(isAutoDetectPerformance);

                // writes joystick button action map into binary file
                CommonTasks.WriteToBinary(joystick.buttonActionMap, write);
                // The three action maps come after the flag block. Their binary layout is set by
                // CommonTasks and must match the readers that LoadSetup calls in the same order.
                CommonTasks.WriteToBinary(KeyboardHandler.keys, write);
                CommonTasks.WriteToBinary(mouse.buttonActionMap, write);
                // This is the last field. It is written after the maps, so it can be read only if
                // all three maps are read back exactly.
                write.Write(isUseRealisticPhysics);
            }
            catch (Exception e)
            {
                MessageBox.Show("Unable to save file: " + e.Source);
                write.Close();
                fileHandle.Close();
                return;
            }

            write.Close();
            fileHandle.Close();
        }

        // loads setup file
        public static void LoadSetup( string filename, JoystickHandler joystick,
          MouseKeyboardHandler mouse ) 
        {
            System.IO.FileStream fileHandle = null;
            try 
            {
                // If the file is missing or cannot be opened, every setting keeps its current
                // value.
                fileHandle = new System.IO.FileStream(filename, System.IO.FileMode.Open, System.IO.FileAccess.Read);
            }
            catch (Exception e) 
            {
                MessageBox.Show("Unable to read setup. Default setup will be used.\n" + e.Message);
                isLoadSetup = false;
                joystick.DefaultJoystickSetup();
                mouse.DefaultMouseSetup();
                KeyboardHandler.DefaultKeySetup();
                return;
            }

            // file stream successfully created
            System.IO.BinaryReader read = new System.IO.BinaryReader(fileHandle);

            // read all important data from file
            try 
            {
                // The value is read even when it is ignored, so that the reader stays aligned with
                // the rest of the file.
                if (!isNoLoadWindowed)
                    isWindowed = read.ReadBoolean();
                else
                    read.ReadBoolean();
                // isWantFullscreen is derived from isWindowed, not read from the file. The second
                // stored flag is skipped.
                isWantFullscreen = !isWindowed;
                read.ReadBoolean();
                isVideoSync = read.ReadBoolean();
                isUseHardwareProcessing = read.ReadBoolean();
                isUseMini = read.ReadBoolean();
                FFGain = read.ReadInt32();
                isUseForceFeedback = read.ReadBoolean();
                // The width and height are read even when they are not loaded, so that the
                // following fields stay in place.
                if (!isNoLoadScreenSize) {
                  fullScreenX = read.ReadInt32();
                  fullScreenY = read.ReadInt32();
                }
                else
                {
                  read.ReadInt32();
                  read.ReadInt32();
                }
                fullScreenRefreshRate = read.ReadInt32();
                // ignore the previously active values
                read.ReadInt32();
                read.ReadInt32();
                read.ReadInt32();
                isMusic = read.ReadBoolean();
                isUseJoystick = read.ReadBoolean();
                isUseKeyboard = read.ReadBoolean();
                isUseMouse = read.ReadBoolean();
                fogMaxRange = read.ReadSingle();
                isShowHelpTexts = read.ReadBoolean();
                isShowHelpTextsOnlyOnce = read.ReadBoolean();
                isShowLevelInfoInHelp = read.ReadBoolean();
                // The Int32 is cast straight to Grade with no range check.
                mouseSensitivityLevel = (Grade) read.ReadInt32();
                computerPerformance = (Grade) read.ReadInt32();
                isAutoDetectPerformance = read.ReadBoolean();
                
                // read joystick button action map from binary file
                joystick.buttonActionMap = CommonTasks.JoystickActionFromBinary(read);
                KeyboardHandler.keys = CommonTasks.KeyArrayFromBinary(read);
                mouse.buttonActionMap = CommonTasks.MouseActionFromBinary(read);
                isUseRealisticPhysics = read.ReadBoolean();
            } 
            catch (System.IO.EndOfStreamException e)
            {
                // Only a file that ends too early is handled here, for example one written before
                // a later field was added. Fields read before the end keep their new values and
                // the rest keep their previous ones. Other exceptions are not caught in this
                // method.
                MessageBox.Show("Unable to read file: " + e.Source +
                  "\n" + e.Message);
                read.Close();
                fileHandle.Close();
                return;
            }
            
            read.Close();
            fileHandle.Close();
        }
    }
}
