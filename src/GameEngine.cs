/*
 * Runs the game in one Windows Forms window. Main reads the command line, builds a GameEngine,
 * checks the card, creates the Direct3D device and all scene objects once, then loops. Each pass
 * of the outer loop rebuilds either the menu island (InitMenuStart) or a level (InitLevelStart),
 * chosen by isMenuMode. The inner loop calls UpdateWorld, CheckDevFormState and Render every frame
 * until isChangeRenderLoop or isDieNow is set. The mode flags (isMenuMode, isLevelMode,
 * isInGameMenu, isVictory, isLostLevel, isEditorMode) and the static GameSetup switches are shared
 * state that decide which objects are updated, drawn and refilled after a device reset.
 */
using System;
using System.Drawing;
using System.Windows.Forms;
using Microsoft.DirectX;
using Microsoft.DirectX.Direct3D;
using Microsoft.DirectX.AudioVideoPlayback;

namespace RollinCoaster
{
	/// <summary>
	/// Main class for the game.
	/// </summary>

	public class GameEngine : Form 
	{			
		/// <summary>
		/// Assigned by InitGraphics and null before that. CheckForLostDevice treats a null or
		/// disposed device as fatal and sets isDieNow instead of trying to use it.
		/// </summary>
		public Device device = null;								// Our rendering device
		/// <summary>
		/// Filled by InitGraphics and handed to the Device constructor. In windowed mode no
		/// back-buffer size is set here, so Direct3D takes the window's client size;
		/// ResetDeviceScript later reads that size back from the device.
		/// </summary>
		private PresentParameters presentParams = new PresentParameters();
		/// <summary>
		/// Set by CheckGraphics: Hardware unless hardware processing is switched off in the setup
		/// or the card lacks hardware transform and lighting.
		/// </summary>
		private DeviceType deviceType;
		private VertexDeclaration grassVertexDecl = null;

		/// <summary>
		/// Set to null when joystick creation fails in the constructor. The joystick flags in
		/// GameSetup are cleared at the same time, and those flags are what stop UpdateWorld from
		/// polling it.
		/// </summary>
		private JoystickHandler joystick = null;
		private MouseKeyboardHandler mouse = null;
		/// <summary>
		/// Current music track. InitMusic disposes and replaces it, and it is null when the file
		/// could not be opened; every music method checks for null before touching it.
		/// </summary>
		private Audio ourAudio = null;
		/// <summary>
		/// Playback position seen by the previous once-a-second CheckMusic pass. If the position
		/// has not moved since then, the track is taken to have ended and is restarted.
		/// </summary>
		public double lastAudioPosition = 0;
		/// <summary>
		/// When true, CheckMusic restarts the track after it stops. SetLost and SetVictory clear it
		/// after starting their track, so that track plays through once.
		/// </summary>
		public bool isLoopMusic = true;
		/// <summary>
		/// Sum of counter.dt since the last music check. CheckMusic does its real work only after
		/// this passes one second, then resets it to zero.
		/// </summary>
		public float timeSinceMusicWasChecked = 0;
		/// <summary>
		/// Whether music was playing at the last check. Comparing it with GameSetup.isMusic lets
		/// CheckMusic notice when the player switches music on or off.
		/// </summary>
		public bool isWasMusic = GameSetup.isMusic;	

		/// <summary>
		/// All levels, loaded in InitFirstStart. coastersSmall is filled in the same order with the
		/// same length, and loops index both arrays with one index.
		/// </summary>
		private Level[] levels;
		private Level currentLevel = null;
		/// <summary>
		/// Level to switch to on the next rebuild. SetVictory fills it from ChoseNextLevel;
		/// InitMenuStart copies it into currentLevel.
		/// </summary>
		private Level nextLevel = null;
		private PlayerData player = null;
		private PlayerBall ball = null;
		private BallTorus torus = null;
		private GroundMap groundMap = null;
		private GroundMap distGroundMap = null;
		private LavaMap lava = null;
		/// <summary>
		/// Fog strength from 0.3 to 1, chosen per performance grade in InitMenuStart or
		/// InitLevelStart. UpdateWorld passes it to the light every frame.
		/// </summary>
		private float fogFactor = 1f;
		private GrassSubGrid grass = null;
		private SnowingParticles snowing = null;
		private StonesParticles stones = null;
		private SmokeParticles smoke = null;
		private LavaFlamesParticles lavaFlame = null;
		private Sparks dust = null;
		private Sparks railsparks = null;
		private SkyBox sky = null;
		private Stars stars = null;
		private Floorobject lake;
		private FloorobjectSimple lakeFloor;
		private Coaster coaster = null;
		/// <summary>
		/// Small track models drawn on the menu island, one per level. Each one's colour in Render
		/// depends on its level's availability and whether it is the player's current level.
		/// </summary>
		private Coaster[] coastersSmall = null;
		/// <summary>
		/// Holds the one shared mesh, effect and texture for power-ups. Each entry in powerUps
		/// borrows these instead of creating its own.
		/// </summary>
		private PowerUp basePowerUp = null;
		private PowerUp[] powerUps = null;
		private Sun sun = null;

		/// <summary>
		/// Time of day inside the level, in hours. UpdateWorld only raises it, so the sky keeps
		/// moving forward even if ride progress drops back.
		/// </summary>
		private float levelTimeHour = 0f;
				
		private ButtonImg progressbar = null;
		private ButtonImg progressdot = null;
		private Texture emptyTexture = null;

		public bool pause = false;							// pause main loop when window is minimised (globe var)
		public bool isResizing = false;						// true on DeviceResize event, must reset device when false (globe var)
		public bool isDevLost = false;						// true if device lost (globe var)
		public bool isCanBeReset = false;					// true if device is lost but can be reset (globe var)
		public bool isReleasedAll = false;					// do we need to reset dev?
		public bool isTryingToReset = false;				// try to reset device, do not try to use dev

		public bool isWasResizing = false;					// was resizing at last frame
		
		private Logo screenPassLevel = null;
		private BlankScreen blanker;
		private WideScreenMask wideScreenMask;

		private LightProperties light;
		private Camera camera;
		private Score scoreObj;

		public float fpsMean = 0;							// mean fps
		public float fpsMeanTimeSpan = 0f;					// mean fps time-span at resolution auto detection
		public bool isSlowFrameRateActionHasBeenTaken = false;

		/// <summary>
		/// Fatal-stop flag. Set when the device is missing, disposed or lost, and by every
		/// exception Main catches; both loops in Main test it and leave.
		/// </summary>
		private bool isDieNow = false;

		/// <summary>
		/// Starts as GameSetup.isShowIntro. Cleared when Intro reports the intro is over, or when
		/// SetLevelMode runs.
		/// </summary>
		private bool isIntro;

		// these are final states (?) of the game engine
		private bool isVictory = false;		              // victory at level complete
		/// <summary>
		/// Set by SetEscapeIslandVictory. While true, UpdateWorld raises the lava past 1, shakes
		/// the camera and counts the end-credits timer, and Render shows the end-of-game text.
		/// </summary>
		private bool isEscapeIslandVictory = false;
		private bool isMenuMode = false;					// start-up menu
		private bool isLevelMode = false;					// running a level
		private bool isInGameMenu = false;					// game paused, on a in-game menu
		private bool isChangeRenderLoop = false;			// if true, we should stop the render loop because app state was switched
		private bool isLostLevel = false;
		private bool isEditorMode = false;
		/// <summary>
		/// True from the start of a level until the camera's level-start zoom reports it has
		/// finished. SetLevelMode sets it again for each level.
		/// </summary>
		private bool isLevelStart = true;

		/// <summary>
		/// Frame timer and on-screen display. Its dt is the time step for music fading, lava
		/// growth, ball physics and every countdown in this class.
		/// </summary>
		private Counter counter = null;
		/// <summary>
		/// Rebuilt around each new coaster in InitLevelStart. It is only updated while isEditorMode
		/// is true.
		/// </summary>
		private CoasterEditor editor = null;		
					 
		/// <summary>
		/// One generator is shared by particles, power-up placement, camera quakes and bounce
		/// pitches.
		/// </summary>
		private System.Random rand = new System.Random();	// a random number generator

		/// <summary>
		/// Creates the input handlers, loads the saved setup, sizes and centres the window, sets
		/// caption and icon, and creates the joystick, mouse and keyboard devices. Graphics are
		/// left alone; Main calls CheckGraphics and InitGraphics after this.
		/// </summary>
		public GameEngine()
		{
			joystick = new JoystickHandler();
			mouse = new MouseKeyboardHandler();

			// The setup is loaded first because it can change computerPerformance and the
			// window-size values the switch below reads.
			if (GameSetup.isLoadSetup)
				GameSetup.LoadSetup(GameSetup.setupFilename,joystick,mouse);


			// isNoLoadScreenSize is set by the "screensize" command-line option. In that case the
			// size from the command line is kept, and the per-grade defaults below are skipped.
			if (!GameSetup.isNoLoadScreenSize)
			{
				// preset screen size when it is not defined
				switch (GameSetup.computerPerformance)
				{
					case GameSetup.Grade.Min:	
						GameSetup.windowSizeX = 600;
						GameSetup.windowSizeY = 480;
						break;
					
					case GameSetup.Grade.Low:	
						GameSetup.windowSizeX = 600;
						GameSetup.windowSizeY = 480;
						break;
					
					case GameSetup.Grade.Mid:	
						GameSetup.windowSizeX = 800;
						GameSetup.windowSizeY = 600;
						break;
					
					case GameSetup.Grade.High:	
						GameSetup.windowSizeX = 1024;
						GameSetup.windowSizeY = 768;
						break;
					
					case GameSetup.Grade.Max:	
						GameSetup.windowSizeX = 1900;
						GameSetup.windowSizeY = 1300;
						break;
				}
			}

			// The wanted size is applied before clamping, so the working-area checks below run
			// against the window as it will be. The clamped size is applied again afterwards.
			ClientSize = new System.Drawing.Size(GameSetup.windowSizeX,GameSetup.windowSizeY);

			// if window size causes window to run outside of screen, then fix it
			if (GameSetup.windowSizeX > Screen.FromControl(this).WorkingArea.Width - 6)
				GameSetup.windowSizeX = Screen.FromControl(this).WorkingArea.Width - 6;
			// Keeps the window inside the working area, minus 6 pixels of width and 30 of height.
			// Example: 1900x1300 on a 1280x1000 working area becomes 1274x970.
			if (GameSetup.windowSizeY > Screen.FromControl(this).WorkingArea.Height - 30)
				GameSetup.windowSizeY = Screen.FromControl(this).WorkingArea.Height - 30;
		
			// Aspect ratio for the camera lens, taken after clamping. Example: 800x600 gives
			// 1.333.
			GameSetup.aspect = GameSetup.windowSizeX / (float)GameSetup.windowSizeY;
		

			ClientSize = new System.Drawing.Size(GameSetup.windowSizeX,GameSetup.windowSizeY);
			CenterToScreen();

			Text = "Rolling Coaster (beta)";						// Set the caption
			
			MaximizeBox = true;
			MinimizeBox = true;
			ShowIcon = false;
			
			ResizeRedraw = false;
			
			// If the icon file cannot be read, the exception is swallowed and the form keeps its
			// default icon.
			try
			{
				Icon = new System.Drawing.Icon(GameSetup.executablePath+"/"+GameSetup.texturePath+"/misc/rolling6.ico");
			}
			catch(Exception)
			{
				// select Icon -> properties, and set build action to none
			}
			ShowIcon = true;

			try 
			{
				// A joystick failure is not fatal. The message is shown, then every joystick
				// option is turned off, so the game runs on mouse and keyboard only.
				joystick.Create(this);		// Initialise joystick device
			} 
			catch(Exception e)
			{
				MessageBox.Show("Error while trying to create joystick-device:" + e.Message);
				joystick = null;
				GameSetup.isUseJoystick = false;
				GameSetup.isUseForceFeedback = false;
				GameSetup.isUseMenuJoystick = false;
			}

			// create mouse device
			mouse.Create(this);

			// create our keyboard device using our own keyboardhandler methods
			KeyboardHandler.CreateKeyboardDevice(this);
			
		} // end of Engine 
		
		public void SetupStartMenu()
		{
		}


		// Open up a Start up screen
		public void StartUpScreen()
		{
			// Get the associated bitmap
			System.Drawing.Image image = System.Drawing.Image.FromFile(GameSetup.executablePath+"/"+GameSetup.texturePath+"/misc/pleasewaitimg.jpg");

			// Shows a please-wait picture centred on a light blue-grey background while the rest
			// loads. Main calls this before InitGraphics.
			this.BackgroundImage = image;

			this.BackgroundImageLayout = ImageLayout.Center;

			this.BackColor = System.Drawing.Color.FromArgb(180,183,210);

			this.Show();
			this.Focus();
			
			// TopMost keeps the splash in front of other windows while loading runs on the UI
			// thread.
			this.TopMost = true;

			


			System.Drawing.Rectangle resolution = Screen.FromControl(this).WorkingArea;

			// Centres the window in the working area. Example: an 800-wide form on a 1280-wide
			// area gets x = 240.
			System.Drawing.Point position = new System.Drawing.Point((resolution.Width - this.Width)/2,(resolution.Height - this.Height)/2);
			this.Location = position;

			// Lets the form paint the splash now. Main keeps the UI thread busy loading until its
			// own loop starts pumping messages.
			Application.DoEvents();


		}

		// wrapper for Audio-constructor
		public Audio OpenAudioFile(string filename)
		{
			// Builds the full path from executablePath and audioPath. On any exception it shows
			// the path in a message box and returns null, so callers get null rather than an
			// exception.
			Audio audio = null;
			try 
			{
				audio = new Audio(GameSetup.executablePath+"/"+GameSetup.audioPath+"/"+filename);
			}
			catch(Exception)
			{
				MessageBox.Show("Unable to load audio file:"+GameSetup.executablePath+"/"+GameSetup.audioPath+"/"+filename);
			}
			return audio;
		}

		// try to auto detect best settings maxing out FPS, monitor FPS for some seconds to count mean FPS..
		public void CheckFrameRate(Counter counter,bool isIntro)
		{

			// Does nothing unless auto-detection is on. The flag is cleared at the end of a
			// successful pass, so the adjustment below happens once.
			if (!GameSetup.isAutoDetectPerformance) return;

			// Keeps a time-weighted mean of fps, skipping the first second. Example: mean 30 over
			// 1.0 s plus a frame at 60 fps lasting 0.5 s gives (30*1 + 60*0.5)/1.5 = 40.
			if (counter.fps > 0 & counter.timeSecs > 1)
			{
				fpsMean = (fpsMean*fpsMeanTimeSpan + counter.fps*counter.dt)/
					(fpsMeanTimeSpan + counter.dt);

				fpsMeanTimeSpan = fpsMeanTimeSpan + counter.dt;
			}

			// Acts once more than two seconds have been averaged outside the intro. The mean fps
			// moves the grade from 4 steps down (below 8 fps) to 4 steps up (90 fps or more); 24
			// to 55 fps keeps it. Example: 14 fps lowers it by 2.
			if (!isIntro & fpsMeanTimeSpan > 2f)
			{
				if (fpsMean < 8f)
					GameSetup.computerPerformance = GameSetup.computerPerformance - 4;
				else if (fpsMean < 12f)
					GameSetup.computerPerformance = GameSetup.computerPerformance - 3;
				else if (fpsMean < 16f)
					GameSetup.computerPerformance = GameSetup.computerPerformance - 2;
				else if (fpsMean < 24f)
					GameSetup.computerPerformance = GameSetup.computerPerformance - 1;
				else if (fpsMean < 55f)
					GameSetup.computerPerformance = GameSetup.computerPerformance;
				else if (fpsMean < 65f)
					GameSetup.computerPerformance = GameSetup.computerPerformance + 1;
				else if (fpsMean < 75f)
					GameSetup.computerPerformance = GameSetup.computerPerformance + 2;
				else if (fpsMean < 90f)
					GameSetup.computerPerformance = GameSetup.computerPerformance + 3;
				else 
					GameSetup.computerPerformance = GameSetup.computerPerformance + 4;

				// Clamps the shifted grade back into Min..Max, since up to four steps can run past
				// either end.
				if (GameSetup.computerPerformance < 0)
					GameSetup.computerPerformance = GameSetup.Grade.Min;
				if (GameSetup.computerPerformance > GameSetup.Grade.Max)
					GameSetup.computerPerformance = GameSetup.Grade.Max;
				
				// actually make changes
				
				// change windowsize
				int winX = 1024;
				// Same grade-to-size table as the constructor. 1024x768 stays only if the grade
				// matches none of the cases.
				int winY = 768;

				switch (GameSetup.computerPerformance)
				{
					case GameSetup.Grade.Min:	
						winX = 600;
						winY = 480;
						break;
					
					case GameSetup.Grade.Low:	
						winX = 600;
						winY = 480;
						break;
					
					case GameSetup.Grade.Mid:	
						winX = 800;
						winY = 600;
						break;
					
					case GameSetup.Grade.High:	
						winX = 1024;
						winY = 768;
						break;
					
					case GameSetup.Grade.Max:	
						winX = 1900;
						winY = 1300;
						break;
				}

				// In a window the new size applies at once. In fullscreen it is only stored as the
				// wanted size and is not applied here.
				if (GameSetup.isWindowed)
				{
					GameSetup.windowSizeX = winX;
					GameSetup.windowSizeY = winY;
					ClientSize = new System.Drawing.Size(GameSetup.windowSizeX,GameSetup.windowSizeY);
					CenterToScreen();
				}
				else
				{
					GameSetup.fullScreenXWanted = winX;
					GameSetup.fullScreenYWanted = winY;
				}

				// Turning detection off and saving makes this the last adjustment; from now on the
				// method returns at its first line.
				GameSetup.isAutoDetectPerformance = false;
				
				GameSetup.SaveSetup(GameSetup.setupFilename,joystick,mouse);
			}
		}

		// Method to check the capabilities of the graphics card
		public bool CheckGraphics()
		{
			// Queries adapter 0's hardware caps and warns for each missing feature. Returns false
			// if vertex or pixel shaders are below 3.0, anisotropy is below 8, fewer than 4
			// textures can be used at once, textures smaller than 1024 are the limit, or display
			// modes cannot be listed. Missing hardware transform and lighting only switches to
			// software processing and leaves the result true.
			bool isOK = true;
            
			deviceType = DeviceType.Hardware;

			if (!GameSetup.isUseHardwareProcessing)
				deviceType = DeviceType.Software;
                        
			// check capability of graphics hardware
			Caps caps = Manager.GetDeviceCaps(0,DeviceType.Hardware);

			// Shader model 3.0 is the minimum compared against both shader versions below.
			Version version = new Version(3,0);
			
			// must be open pixelshader v. 3.0 at least
			if (caps.VertexShaderVersion < version ||
				caps.PixelShaderVersion < version)
			{
				isOK = false;
				MessageBox.Show("WARNING: Graphics device does not support HLSL v3.0! "+
					            "Application may not work correctly.");
			}

			if (!caps.DeviceCaps.SupportsHardwareTransformAndLight)
			{
				MessageBox.Show("WARNING: Graphics device does not support hardware transformations\n"+
					            "Application may not work correctly");
				GameSetup.isUseHardwareProcessing = false;
				deviceType = DeviceType.Software;
			}
			
			if (caps.MaxAnisotropy < 8)
			{
				isOK = false;
				MessageBox.Show("WARNING: Graphics device supports MaxAnisotropy < 8");
			}

			if (caps.MaxSimultaneousTextures < 4)
			{
				isOK = false;
				MessageBox.Show("WARNING: Graphics device supports less than 4 simultaneous textures!\n"+
					            "Application may not work correctly ");
			}
			
			if (caps.MaxTextureHeight < 1024 || caps.MaxTextureWidth < 1024)
			{
				isOK = false;
				MessageBox.Show("WARNING: Graphics device supports less than 1024 texture height/width!\n"+
					            "Application may not work correctly");
			}

			// creates a list of all possible display modes available for directx
			try
			{
				// Builds the list of display modes that InitGraphics later checks fullscreen
				// resolutions against. A failure here returns false at once.
				DisplayModeManager.CheckDisplayModes();
			}
			catch (Exception e)
			{
				MessageBox.Show("Error: "+e.Message+
					"\nWARNING: Unable to find correct display modes. Application may not work correctly.");
				return false;
			}

			return isOK;

		}

		public bool InitGraphics()
		{
			// Now let's set up our PresentParameters. The idea here is to specify what kind of
			// swap chain we want. A swap chain has at least one back buffer that can be rendered
			// into when we call BeginScene. Present will cause the buffers to "swap places" so the
			// graphics display will echo our last scene, and we can render into what WAS the front,
			// which is now the back buffer.

			// check for windowed or fullscreen modes
			presentParams.Windowed = GameSetup.isWindowed;

			bool isFullScreenOK;

			if (!GameSetup.isWindowed)
			{
				// check for screen size and refresh rate are ok

				isFullScreenOK = DisplayModeManager.CheckFullScreenResolution(ref GameSetup.fullScreenX,
					                                                          ref GameSetup.fullScreenY,
					                                                          ref GameSetup.fullScreenRefreshRate);

				// The requested fullscreen size or refresh rate is not available, so the game
				// falls back to a window and clears the fullscreen wish.
				if (!isFullScreenOK)
				{
					// return to windowed mode		
					GameSetup.isWindowed = true;
					presentParams.Windowed = true;
					GameSetup.isWantFullscreen = false;
				}
				else
				{
					//  save fullscreen values if GameSetup tells us to
					GameSetup.fullScreenXWanted = GameSetup.fullScreenX;
					// CheckFullScreenResolution may have changed the values it got by ref. The
					// values it accepted are copied into the wanted fields.
					GameSetup.fullScreenYWanted = GameSetup.fullScreenY;
					GameSetup.fullScreenRefreshRateWanted = GameSetup.fullScreenRefreshRate;
	
					// set the Display mode we need
					DisplayModeManager.SetActiveToCurrent();
				}
			}

			// fullscreen mode: set up the fullscreen-only parameters 
			if (!GameSetup.isWindowed)
			{
				// Set the back buffer format (32 bit color on my graphics card - I assume this is for all
				// modern hardware since 32 bits is generally faster.. maybe not..
				presentParams.BackBufferFormat = Format.X8R8G8B8;

			
				// ok, this next one is a bit bigger, but basically it's where we tell the device to
				// be a certain size
				presentParams.BackBufferWidth = GameSetup.fullScreenX;
				// Back buffer matches the accepted fullscreen resolution and refresh rate.
				presentParams.BackBufferHeight = GameSetup.fullScreenY;						
				presentParams.FullScreenRefreshRateInHz = GameSetup.fullScreenRefreshRate;

				// The window-size fields mirror the fullscreen buffer, so aspect ratio and
				// screen-space layout use the real resolution.
				GameSetup.windowSizeX = presentParams.BackBufferWidth;
				GameSetup.windowSizeY = presentParams.BackBufferHeight;

				GameSetup.aspect = GameSetup.windowSizeX / (float)GameSetup.windowSizeY;
				
				// remove border stuff
				FormBorderStyle = FormBorderStyle.None;
				
			}
			else
			{
				// A sizable border allows resizing, which raises DeviceResizing and leads through
				// OnDeviceResize to the deferred reset in CheckDevFormState.
				FormBorderStyle = FormBorderStyle.Sizable;
			}


			// Discard lets the driver throw away the back buffer after each Present. Render
			// therefore draws the whole frame every time: it clears or draws the sky.
			presentParams.SwapEffect = SwapEffect.Discard;

			presentParams.EnableAutoDepthStencil = true;																						  
			// 24-bit depth with 8 stencil bits, created and attached by Direct3D itself.
			presentParams.AutoDepthStencilFormat = DepthFormat.D24S8;


			// With video sync, Present waits for one vertical blank. Otherwise it presents at
			// once, so frame rate is not capped by the monitor.
			if (GameSetup.isVideoSync)
			{
				presentParams.PresentationInterval = PresentInterval.One;
			}
			else
			{
				// Take whatever is quickest when playing in window mode
				presentParams.PresentationInterval = PresentInterval.Immediate;
			}

			// set up our creation flags. We're hard coding these here, but you might
			// want to check the possible values for this enum!
			
			CreateFlags cflags;

			// Vertex-processing flag follows the setup value. CheckGraphics may already have
			// cleared it for cards without hardware transform and lighting.
			if (GameSetup.isUseHardwareProcessing)
			{
				cflags = CreateFlags.HardwareVertexProcessing;
			}
			else
			{
				cflags = CreateFlags.SoftwareVertexProcessing;
			}


			// Try our create device call now
			try 
			{
				// Any failure here is shown with the exception text and reported as false. Main
				// then quits.
				device = new Device(0,DeviceType.Hardware,
					this,
					cflags,
					new PresentParameters[]{presentParams});
			}
			catch(Exception e)
			{
				MessageBox.Show("Unable to create graphics device.\n\n"+e.ToString()+":"+e.Message);
				return false;
			}


			// Counter-clockwise triangles are culled by default. Power-ups switch to clockwise and
			// the lake to no culling during their draws; both put this value back afterwards.
			device.RenderState.CullMode = Cull.CounterClockwise;
			// Fixed-function lighting is off. Objects are lit in their effects from the
			// LightProperties passed to each UpdateEffect.
			device.RenderState.Lighting = false;
			device.RenderState.ZBufferEnable = true;
			
			return true;
		}
		
		/// <summary>
		/// Hooks the device events, then creates effects and buffers, loads textures, fills buffers
		/// and makes the progress-bar images. Needs InitFirstStart to have run first, because it
		/// uses the particle systems, ball, power-up, coasters and current level made there.
		/// </summary>
		public void CreateGraphicsDevice()
		{
			// DeviceReset fires after Direct3D resets the device. It is also called by hand from
			// CheckDevFormState after a resize.
			device.DeviceReset += new System.EventHandler(this.ResetDeviceScript);
			// Resizing only sets a flag; see OnDeviceResize.
			device.DeviceResizing += new System.ComponentModel.CancelEventHandler(this.OnDeviceResize);

			CreateStandardBuffersEffects(device);
			LoadStandardTextures(device);
			FillStandardVertexBuffers();
			CreateMiscButtons(device);

			// Rendering and updating are allowed from here on.
			pause = false;

		}

		public void CreateMiscButtons(Device device)
		{
			// Progress bar spans 98% of the width. ResetDeviceScript puts this width back after a
			// reset.
			progressbar = new ButtonImg(0.05f,"menu/progressbar.png","menu/progressbarNM.png",1);
			progressbar.sizeX = 0.98f;

			progressdot = new ButtonImg(0.05f,"menu/progressdot.png","menu/progressdotNM.png",1);
			// The dot is 1.7 times the bar's height so it stands out over the bar.
			progressdot.sizeY = progressbar.sizeY*1.7f;

			progressbar.CreateButton(device);
			progressdot.CreateButton(device);

		}

		/// <summary>
		/// Only records that a resize is under way. The real reset waits until CheckDevFormState
		/// sees a frame without a resize event.
		/// </summary>
		public void OnDeviceResize(object sender, System.ComponentModel.CancelEventArgs e)
		{	
			isResizing = true;
		}
	
		public void CheckDevFormState()
		{
			// NOTE!!!!!! This scheme for device resetting does only work, because
			// device must be manually reset after resize. 
			// Do not use this scheme in other application without modifying it!

			if (isWasResizing & !isResizing)
			{
				// A resize was seen last frame but not this one, so the size has settled and
				// device state is rebuilt once. Example: three frames of dragging keep
				// isWasResizing true, and the first quiet frame triggers the reset.
				ResetDeviceScript(device, null);
			}

			// Lost-device handling runs every frame, after any resize-driven reset.
			CheckForLostDevice();

			if (isDevLost)
				LostDeviceScript(null,null);
			
			// The resize flag is consumed here each frame. OnDeviceResize sets it again if
			// dragging goes on, so isWasResizing means a resize event arrived during the last
			// frame.
			isWasResizing = isResizing;
			isResizing = false;


		} // end of CheckDevFormState


		public void CheckForLostDevice()
		{
			// A null device, a disposed device or a form no longer created all end the game
			// through isDieNow. No lost or reset state is set in these cases.
			if (device == null)
			{
				isDieNow = true;
				return;
			}
			if (device.Disposed)
			{
				isDieNow = true;
				return;
			}
			if (!Created)
			{
				isDieNow = true;
				return;
			}


			try
			{
				// TestCooperativeLevel throws to report the device state. Returning normally means
				// the device is usable.
				device.TestCooperativeLevel();
			}
			catch (DeviceLostException)
			{
				// Device lost and not yet ready to be reset.
				isDevLost = true;
				isCanBeReset = false;
                
				return;
			}
			catch (DeviceNotResetException)
			{
				// this one is catched only on the first time (or two)
				isDevLost = true;
				// Device lost but ready to be reset.
				isCanBeReset = true;
                
				return;
			}

			// Device usable again.
			isDevLost = false;
			isCanBeReset = true;

		} // end of checkforlost

		public void LostDeviceScript(object sender, EventArgs e)
		{
			// Does nothing while a reset is being tried. Otherwise it checks again, and if the
			// device is still lost it ends the game with a message; the loss is not recovered
			// here.
			if (isTryingToReset) return;

			CheckForLostDevice();
            
			if (!isDevLost) return;

			isDieNow = true;

			MessageBox.Show("Game was aborted because the device was lost.\nSorry for the inconvenience.");

			return;
            
		}

		// device dealocs stuff for us after losing it.. we need only 
		// re-create state

		public void ResetDeviceScript(object sender, EventArgs e)
		{
			
			
			// Called with the device as sender by CheckDevFormState and by the DeviceReset event.
			// A null sender means the device is gone, which is treated as fatal by throwing.
			if (sender == null)
			{
				MessageBox.Show("Device gone!");
				throw new Exception("Device gone at ResetDeviceScript");
			}

			// Nothing is rebuilt while the game is dying, the form is closed or the menu asked to
			// exit.
			if (isDieNow | !Created | RollinCoaster.GameMenu.isExit) return;

			// Resets arriving mid-resize are ignored. CheckDevFormState calls again once resizing
			// has stopped.
			if (isResizing) return;

			// In a window the back buffer follows the client size. The new size is read back and
			// the aspect and camera lens rebuilt, so the picture is not stretched.
			if (GameSetup.isWindowed)
			{
				GameSetup.windowSizeX = device.PresentationParameters.BackBufferWidth;
				GameSetup.windowSizeY = device.PresentationParameters.BackBufferHeight;
				GameSetup.aspect = GameSetup.windowSizeX / (float)GameSetup.windowSizeY;

				camera.SetLens();
				camera.BuildView();
			}
			
			// Vertex buffers are refilled from the data the objects already hold.
			FillStandardVertexBuffers();

			TextObject.ResetDeviceScript();
			ButtonImg.ResetDeviceScript();

			// Restores the progress bar width set in CreateMiscButtons.
			progressbar.sizeX = 0.98f;

			// The main menu has only the island, lake and sample ball to refill. Any other state
			// refills the level's coaster, distant map, ground, lake and power-ups.
			if (isMenuMode & !isInGameMenu)
			{
				lava.FillVertexBuffer();
				groundMap.FillVertexBuffer();
				lake.FillVertexBuffer();
				lakeFloor.FillVertexBuffer();
				GameMenu.sampleBall.FillPNTVertexBufferFromData();
				GameMenu.cameraBall.SetLens();
				GameMenu.cameraBall.BuildView();
			}
			else
			{
				coaster.FillSegmentsVertexBuffers(isEditorMode);
				lava.FillVertexBufferDistantMap(currentLevel,false);
				groundMap.FillVertexBuffer();
				// isUseMini is switched off while the distant map is refilled and restored
				// afterwards. InitLevelStart does the same when it first builds that map.
				bool useMini = GameSetup.isUseMini;
				GameSetup.isUseMini = false;
				distGroundMap.FillVertexBufferDistantMap(currentLevel,true);
				GameSetup.isUseMini = useMini;
				lake.FillVertexBuffer();
				lakeFloor.FillVertexBuffer();
				coaster.FillSegmentsVertexBuffers(isEditorMode);

				// Power-ups share basePowerUp's buffer, so each one is pointed at it again.
				for (int i=0; i < powerUps.Length; i++)
				{
					powerUps[i].SetVertexBuffer(basePowerUp);
				}				
			}

		}

		public void FillStandardVertexBuffers()
		{
			// these buffers are only filled if they are present

			if (GameSetup.isLavaFlame)
			{
				// The level with indexNum 87804 gets erupting lava flames. This reads
				// currentLevel, so it must already be set; InitFirstStart sets it before
				// CreateGraphicsDevice runs.
				bool erupting = (currentLevel.indexNum == 87804);
				lavaFlame.FillVertexBuffer(rand,erupting);
			}

			if (GameSetup.isSmoke)
			{
				smoke.FillVertexBuffer(rand);
			}

			if (GameSetup.isStones)
			{
				stones.FillVertexBuffer(rand);
			}

			if (GameSetup.isSnowing)
			{
				snowing.FillVertexBuffer();
			}
	
			if (GameSetup.isSky)
			{
				sky.FillVertexBuffer();
			}
	
			if (GameSetup.isStars)
			{
				stars.FillVertexBuffer();
			}
		
			// The ball, torus and base power-up are refilled only if their buffers exist, that is,
			// only if the matching GameSetup switch was on in CreateStandardBuffersEffects.
			if (ball.vertexBuffer != null) ball.FillPNTVertexBufferFromData();
			if (torus.vertexBuffer != null) torus.FillPNTVertexBufferFromData();
			if (basePowerUp.vertexBuffer != null) basePowerUp.FillPNTVertexBufferFromData();

			// Each small coaster is filled from the level at the same index.
			for (int i=0; i < coastersSmall.Length; i++)
			{
				coastersSmall[i].FillVertexBuffer(levels[i]);
			}

			if (GameSetup.isScreenPass)
			{
				screenPassLevel.FillVertexBuffer();
			}

			blanker.FillVertexBuffer();
			wideScreenMask.FillVertexBuffer();
		}

		public void LoadStandardTextures(Device dev)
		{
			// Placeholder texture, later passed to counter.DisplayProgress in Render.
			emptyTexture = CommonTasks.LoadTexture(dev, "menu/empty.png");

			// create and load texture surface from file
			if (GameSetup.isDrawGrass) 
			{
				// Grass uses a single texture file, given as a one-element array.
				string[] textureFilenames = {"gras1.dds"};
				grass.LoadTextures(dev,textureFilenames);

			}			
			if (GameSetup.isLavaFlame)
			{
				lavaFlame.LoadTexture(dev);
			}
			if (GameSetup.isSmoke)
			{
				smoke.LoadTexture(dev);
			}
			if (GameSetup.isStones)
			{
				stones.LoadTexture(dev);
			}
			if (GameSetup.isSnowing)
			{
				snowing.LoadTexture(dev);
			}
			if (GameSetup.isDust)
			{
				dust.LoadTexture(dev);
			}
			if (GameSetup.isRailsparks)
			{
				railsparks.LoadTexture(dev);
			}
			if (GameSetup.isScreenPass)
			{
				screenPassLevel.LoadTexture(dev);
			}
			if (GameSetup.isStars)
			{
				stars.LoadTexture(dev);
			}
			if (GameSetup.isSun)
			{
				sun.LoadTexture(dev);
			}
			
			if (GameSetup.isPlayerBall) 
			{
				ball.LoadTexture(dev);
			}
			
			if (GameSetup.isBallTorus)
			{
				torus.LoadTexture(dev);
			}
			
			if (GameSetup.isPowerUps)
			{
				basePowerUp.LoadTexture(dev);
			}

			// Every small coaster loads its texture whatever the GameSetup switches say.
			for (int i=0; i < coastersSmall.Length; i++)
			{
				coastersSmall[i].LoadTexture(dev);
			}
		}

		// called from CreateGraphicsDevice
		public void CreateStandardBuffersEffects(Device dev)
		{
			// create and fill our vertex buffer, compile and load our effect file
			if (GameSetup.isDrawGrass) 
			{
				// Grass is built on groundMap's sub-grid, so groundMap must already exist when
				// grass is switched on.
				grass = new GrassSubGrid(groundMap.subGrid);
				grass.GenerateGrass(dev,grassVertexDecl,groundMap);
				grass.usageName = "grass";
				grass.CreateEffect(dev,"grasstech.fx");
			}

			if (GameSetup.isSmoke)
			{
				smoke.CreateVertexBuffer(dev);
				smoke.CreateEffect(dev);
			}
			
			if (GameSetup.isLavaFlame)
			{
				lavaFlame.CreateVertexBuffer(dev);
				lavaFlame.CreateEffect(dev);
			}
			
			if (GameSetup.isStones)
			{
				stones.CreateVertexBuffer(dev);
				stones.CreateEffect(dev);
			}
			
			if (GameSetup.isSnowing)
			{
				snowing.CreateVertexBuffer(dev);
				snowing.CreateEffect(dev);
			}
			if (GameSetup.isDust)
			{
				dust.CreateVertexBuffer(dev);
				dust.CreateEffect(dev);
			}
			if (GameSetup.isRailsparks)
			{
				railsparks.CreateVertexBuffer(dev);
				railsparks.CreateEffect(dev);
			}
			if (GameSetup.isSky)
			{
				sky.CreateVertexBuffer(dev);
				sky.CreateEffect(dev);
			}
			if (GameSetup.isStars)
			{
				stars.CreateVertexBuffer(dev);
				stars.CreateEffect(dev);
			}
			if (GameSetup.isSun)
			{
				sun.CreateVertexBuffer(dev);
				sun.CreateEffect(dev);
			}
			
			if (GameSetup.isPlayerBall) 
			{
				ball.LoadGraphicsData();
				ball.CreateVertexBuffer(dev);
				ball.CreateEffect(dev);
			}			
			if (GameSetup.isBallTorus)
			{
				torus.LoadGraphicsData();
				torus.CreateVertexBuffer(dev);
				torus.CreateEffect(dev);
			}			
			if (GameSetup.isPowerUps)
			{
				basePowerUp.LoadGraphicsData();
				basePowerUp.CreateVertexBuffer(dev);
				basePowerUp.CreateEffect(dev);
			}

			for (int i=0; i < coastersSmall.Length; i++)
			{
				coastersSmall[i].CreateVertexBuffer(dev);
				coastersSmall[i].CreateSimpleCoasterEffect(dev);
			}

			if (GameSetup.isScreenPass)
			{
				screenPassLevel.CreateVertexBuffer(dev);
				screenPassLevel.CreateEffect(dev);
			}

			blanker.CreateVertexBuffer(dev);
			blanker.CreateEffect(dev);

			wideScreenMask.CreateVertexBuffer(dev);
			wideScreenMask.CreateEffect(dev);
		
			// The menu system gets the device and input handlers here. CreateGraphicsDevice must
			// therefore run before the first InitMenuStart calls GameMenu.StartMenu.
			GameMenu.InitMenu(dev,mouse,joystick);

			// The counter's text and the victory and intro screens create their device resources
			// here as well.
			counter.InitGraphics(device);
			FlyScreen.InitGraphics(device);
			Intro.InitGraphics(device);
		}

		// device closing code... 

		private void OnDestroyDevice(object sender, EventArgs e) 
		{
			// we should do this when owner form closes

			if (GameSetup.isMusic)
			{
				// isLoopMusic is cleared first, so CheckMusic cannot restart the track being
				// stopped.
				isLoopMusic = false;
				StopMusic();
			}

			// dispose all effect files
			CommonTasks.DisposeEffects();
			// Effects, textures and buffers are released through CommonTasks, which these objects
			// appear to register with when they load.
			CommonTasks.DisposeTextures();		
			CommonTasks.DisposeBuffers();

			TextDisplay.DisposeFonts();
			counter.DisposeFonts();

			// dispose input devices
			KeyboardHandler.Dispose();

			// The mouse is released only if it was created. The keyboard is released through
			// KeyboardHandler above.
			if (mouse != null)
			{
				mouse.FreeDirectInput();
			}

		} // end of OnDestroy


		public void InitMusic(int track)
		{
			// The previous track is released before the next one is opened.
			if (ourAudio != null) ourAudio.Dispose();
			// Disposes the previous track, then opens one of three tracks. Track 1 is the menu
			// music, 2 the level music, 3 the victory and loss music; any other number falls back
			// to track 1.
			switch (track)
			{
				case 1:
					ourAudio = OpenAudioFile("Rolling_1.0.mp3");					
					break;
				case 2:
					ourAudio = OpenAudioFile("Mayroller_2.11.mp3");					
					break;
				case 3:
					ourAudio = OpenAudioFile("Wohoo.mp3");					
					break;
				default:
					ourAudio = OpenAudioFile("Rolling_1.0.mp3");					
					break;
			}

		}


		public void StartMusic()
		{
			if (ourAudio != null)
			{
				// Always rewinds, so StartMusic also serves as "restart from the beginning" for
				// CheckMusic.
				ourAudio.CurrentPosition = 0;				
				// volume calculated as some power of ten in 100 streps: 0
				// steps are 100 (ten db) for each zero step such that volume 0
				// equals 10000(-ish) and 1 is 0::
				int volume = -500 - (int)FMath.Pow(10f,(100f-GameSetup.volumeMusic)/25f);
				// Volume is in hundredths of a decibel, with 0 full and -10000 silent. volumeMusic
				// 100 gives -500-1 = -501, 50 gives -500-100 = -600, and 0 gives -10500, clamped
				// to -10000.
				if (volume < -10000) volume = -10000;
				ourAudio.Volume = volume;
				isLoopMusic = true;
				// The track is only played if music is enabled. isWasMusic records the outcome, so
				// CheckMusic can start it later if the setting changes.
				if (GameSetup.isMusic)
				{
					ourAudio.Play();
					isWasMusic = true;
				}
				else isWasMusic = false;
			}
		}


		/// <summary>
		/// Stops the track and also stops it from looping. Compare DisableMusic, which leaves
		/// looping on.
		/// </summary>
		public void StopMusic()
		{
			if (ourAudio != null)
			{
				ourAudio.Stop();
				isLoopMusic = false;
				isWasMusic = false;

			}
		}
		/// <summary>
		/// Stops playback but keeps isLoopMusic, so CheckMusic restarts the track once music is
		/// switched back on.
		/// </summary>
		public void DisableMusic()
		{
			if (ourAudio != null)
			{
				ourAudio.Stop();
				isWasMusic = false;
			}
		}

		public void CheckMusic(bool isUnderwater)
		{
			// Without a track there is nothing to check or fade.
			if (ourAudio == null) return;

			// Adds this frame's time; the rest of the method runs only once more than a second has
			// built up.
			timeSinceMusicWasChecked = timeSinceMusicWasChecked + counter.dt;

			// do not check more than once per second
			if (timeSinceMusicWasChecked > 1)
			{
				timeSinceMusicWasChecked = 0;
			}
			else
			{
				return;
			}

			// Music was switched on in the settings since the last check while looping is allowed,
			// so the track is started again.
			if (GameSetup.isMusic & !isWasMusic & isLoopMusic)
				StartMusic();
			
			// Music was switched off in the settings, so playback stops but looping stays armed.
			if (!GameSetup.isMusic & isWasMusic)
				DisableMusic();

			if (isLoopMusic & GameSetup.isMusic)
			{
				// An unchanged position one second later means the track has stopped, so it
				// restarts from the beginning. This is how tracks loop.
				if (lastAudioPosition == ourAudio.CurrentPosition)
					StartMusic();

				lastAudioPosition = ourAudio.CurrentPosition;
			}

			// volume calculated as some power of ten in 100 streps: 0
			// steps are 100 (ten db) for each zero step such that volume 0
			// equals 10000(-ish) and 1 is 0::
			int volume = -500;
			// Underwater the target drops by a further 1500, so the music sounds muffled while the
			// camera is below the water line.
			if (isUnderwater)
			{
				volume = -2000;
			}

			volume = volume - (int)FMath.Pow(10f,(100f-GameSetup.volumeMusic)/25f);
			if (volume < -10000) volume = -10000;

			int volCurr = ourAudio.Volume;
			// Moves the current volume toward the target by a fraction dt of the gap. Example:
			// current -600, target -2100, dt 0.02 gives -600 - 1500*0.02 = -630.
			ourAudio.Volume = volCurr - (int)((volCurr - volume)*counter.dt);
		}

		public void InitMenuStart()
		{
			// Rebuilds the menu island for each menu pass of Main. It takes nextLevel as current,
			// sets menu mode, starts the menu track, and builds ground, lava, particles and lake
			// sized by the performance grade. Buffers left from the previous pass are disposed
			// first.
			currentLevel = nextLevel;
			SetMenuMode();

			InitMusic(1);
			StartMusic();

			// Clears CommonTasks' texture array before this pass loads its textures.
			CommonTasks.FlushTextureArray();

			// do fog-factor and ground-grid here

			int lowerGridFact = 1;
			int gridHeightFacet = 1;
			float influenceQuality = 1;
			fogFactor = 1;

			// Picks per-grade detail. lowerGridFact thins the ground mesh (8 at Min, 1 at Max),
			// influenceQuality scales particle counts, and fogFactor goes to the light.
			switch (GameSetup.computerPerformance)
			{
				case GameSetup.Grade.Min:
					GameSetup.useMiniDistance = 200;
					lowerGridFact = 8;
					gridHeightFacet = 1;
					influenceQuality = 0.3f;
					fogFactor = 0.3f;
					// The lowest grade turns isUseMini off for good.
					GameSetup.isUseMini = false;
					break;
					
				case GameSetup.Grade.Low:
					GameSetup.useMiniDistance = 200;
					lowerGridFact = 4;
					gridHeightFacet = 1;
					influenceQuality = 0.5f;
					fogFactor = 0.5f;
					break;
					
				case GameSetup.Grade.Mid:
					GameSetup.useMiniDistance = 250;
					lowerGridFact = 2;
					gridHeightFacet = 1;
					influenceQuality = 0.8f;
					fogFactor = 0.8f;
					break;
					
				case GameSetup.Grade.High:	
					GameSetup.useMiniDistance = 300;
					lowerGridFact = 2;
					gridHeightFacet = 1;
					influenceQuality = 1f;
					fogFactor = 1f;
					break;
					
				case GameSetup.Grade.Max:	
					GameSetup.useMiniDistance = 300;
					lowerGridFact = 1;
					gridHeightFacet = 1;
					influenceQuality = 1f;
					fogFactor = 1f;
					break;
			}

			// initialize light
			light = new LightProperties();
			light.ambient = GameSetup.lightAmbient;
			light.diffuse = GameSetup.lightDiffuse;
			light.specular = GameSetup.lightSpecular;
			// Menu lighting uses this pass's fog factor.
			light.SetMenu(fogFactor);

			// A day fraction of zero means no time was set yet, so the menu starts at 12:00 with
			// sun and stars placed to match.
			if (counter.dayFrac == 0) counter.SetJulianTime(12, 0,light,sun,stars);

			// The menu island is a fixed 255 by 255 world at the full world-map height.
			GameSetup.worldXSize = 255;
			GameSetup.worldZSize = 255;
			GameSetup.worldHeight = GameSetup.worldMapHeight;			

			// Camera is placed above one corner at world height and aimed at the middle of the
			// island.
			camera.pos = new Vector3(0,GameSetup.worldHeight,0);
			camera.LookAtNormalUp(new Vector3(GameSetup.worldXSize/2,0,GameSetup.worldZSize/2));

			// Water level is a fixed fraction of world height, set by waterHeightDivider.
			GameSetup.waterHeight = GameSetup.worldHeight/GameSetup.waterHeightDivider;

			
		    camera.SetLens();
		    camera.BuildView();

		    // Menu ground uses sub-grids of 8; levels use 16.
		    GameSetup.worldSubGridSize = 8;
			
			// play the intro!
			if (isIntro)
			{
				// The intro takes over the camera it is given.
				Intro.InitIntro(camera);
			}
			
			// setup player and levels
			GameMenu.StartMenu(player,levels);

			// create our ground mesh

			if (groundMap != null)
				groundMap.DisposeVertexBuffer();

			// Old ground and lava buffers from the previous pass are released before they are
			// replaced.
			if (lava != null)
				lava.DisposeVertexBuffer();

			
			// Ground is built from the world map file. The depth bitmap made from the water level
			// later becomes the lake's texture through SetTexture.
			groundMap = new GroundMap(GameSetup.worldXSize,GameSetup.worldZSize,lowerGridFact,GameSetup.worldHeight,GameSetup.worldMapFilename);
			Bitmap waterDepthBMP = groundMap.GenerateDepthBMPFromHeight(GameSetup.waterHeight);
			groundMap.GenerateSubGrid(4,GameSetup.worldSubGridSize,GameSetup.worldSubGridSize);

			if (GameSetup.isDrawGround)
			{
				groundMap.CreateVertexBuffer(device,
					new VertexDeclaration(device,UserVertexFormats.PNTvertex.elements));
				groundMap.FillVertexBuffer();
				string[] textureFilenames = {"groundsea/rocks1_256.png",
												"groundsea/grass1_256.png",
												"groundsea/beach1_256.png",
												"groundsea/snow_256.dds"}; 
				groundMap.LoadTextures(device,textureFilenames);
				groundMap.subGrid.effect = CommonTasks.CreateEffect(device, "groundtech.fx");
			}

			// isUseMini is forced off while the menu lava is built and restored afterwards, so the
			// lava is made the same way on every grade.
			bool savedUseMini = GameSetup.isUseMini;
			GameSetup.isUseMini = false;
			lava = new LavaMap(groundMap,gridHeightFacet,"volcanoislandLavaMap.png");
			lava.textureTileScale = 16;
			lava.lavaFraction = 0.7f;
			lava.wantedLavaFraction = 0.7f;
			lava.heightMult = 1f;
			// The lava surface is lowered by 1/200 of world height on the menu; levels use 1/100.
			lava.heightAdd = -GameSetup.worldHeight/200f;
			lava.GenerateSubGrid(4,GameSetup.worldSubGridSize,GameSetup.worldSubGridSize);
			lava.CreateGraphics(device,false,null);
			GameSetup.isUseMini = savedUseMini;

			if (GameSetup.isStones)
			{
				stones.InitMenu();
				// InitMenu sets the particle budget, which is then scaled by quality. Example:
				// 1000 particles at influenceQuality 0.5 become 500.
				stones.maxNumParticles = (int)(stones.maxNumParticles*influenceQuality);
				stones.FillVertexBuffer(rand);
			}
			if (GameSetup.isSmoke)
			{
				smoke.InitMenu();
				smoke.maxNumParticles = (int)(smoke.maxNumParticles*influenceQuality);
				smoke.FillVertexBuffer(rand);
			}
			if (GameSetup.isLavaFlame)
			{
				lavaFlame.InitMenu();
				lavaFlame.maxNumParticles = (int)(lavaFlame.maxNumParticles*influenceQuality);
				lavaFlame.FillVertexBuffer(rand,false);
			}
			
			 
			// place levels at ground
			levels = Level.PlaceLevelsAtGround(levels,groundMap);
		
			// Lake and lake floor are rebuilt each pass. The lake floor sits at -0.1 on the menu
			// and -3 in levels.
			if (GameSetup.isLake)
			{
				if (lake != null) lake.DisposeVertexBuffer();
				lake = new Floorobject(GameSetup.worldXSize,
					GameSetup.worldZSize,
					GameSetup.waterHeight);
				lake.alphaDepthFactor = 5f;
				lake.colorDepthFactor = 1f;
				lake.colorDepthMax = 1f;
				lake.textureFilename = "";
				lake.wavesTileFactor = 50f;
				float scrollSpeed = 0.005f;
				// Two wave layers scroll along x and along z at the same speed for the menu water.
				lake.scrollSpeed1 = new Vector2(1,0)*scrollSpeed;
				lake.scrollSpeed2 = new Vector2(0,1)*scrollSpeed;
				lake.CalcGrid();
				lake.CreateVertexBuffer(device);
				lake.FillVertexBuffer();
				lake.CreateEffect(device);
				lake.LoadTexture(device);
				lake.SetTexture(device,waterDepthBMP);
				if (lakeFloor != null) lakeFloor.DisposeVertexBuffer();
				lakeFloor = new FloorobjectSimple(GameSetup.worldXSize,GameSetup.worldZSize,
					-0.1f,light);
				lakeFloor.CalcGrid();
				lakeFloor.CreateVertexBuffer(device);
				lakeFloor.FillVertexBuffer();
				lakeFloor.CreateEffect(device);
			}

			// masking should start only on intro!
            if (GameSetup.isShowIntro & isIntro)
				wideScreenMask.SetIsMasked();

			// The menu uses the mouse non-exclusively, so the cursor can reach the menu and other
			// windows.
			mouse.SetNonExclusive(this);
		} // end initMenuStart


		public void InitFirstStart()
		{     
			// Creates everything that exists for the whole session: shared models, levels, small
			// coasters, player, camera, sounds, counter, particle systems, sky and screen
			// overlays. Main calls it once after InitGraphics and before CreateGraphicsDevice,
			// which loads device resources for these objects.
			if (GameSetup.isPowerUps)
			{
				basePowerUp = new PowerUp(PowerUp.MainType.acc,PowerUp.OpType.add,0f,0f,0f);
			}
			
			if (GameSetup.isPlayerBall)
			{
				ball = new PlayerBall();
			}			
			
			if (GameSetup.isBallTorus)
			{
				torus = new BallTorus();
			}			

			// set start menu mode for all subsystems
			isMenuMode = true;
			// The session starts on the menu, so Main's first pass runs InitMenuStart.
			isLevelMode = false;
			isChangeRenderLoop = false;

			// The intro plays only on the first menu pass; SetLevelMode clears it.
			isIntro = GameSetup.isShowIntro;

			// initialize levels
		    levels = Level.LoadLevelsFromFile("leveldata_visland.lvl");
					
			
			// create all coasters
			coastersSmall = new Coaster[levels.Length];
			// Each level's coaster file is loaded into a small model. DoEvents keeps the window
			// responsive during the load.
			for (int i=0;i < levels.Length; i++)
			{
				coastersSmall[i] = new Coaster();
				// load a coaster definition from file
				coastersSmall[i].LoadFromFile(GameSetup.executablePath+"/"+GameSetup.coasterPath+"/"+levels[i].coasterFilename);
				coastersSmall[i].InitCoasterGraphics();

				Application.DoEvents();
			}


			// create player's data
			DummyPlayer();

			// Current and next level start at the one the player data points to.
			currentLevel = Level.CurrentLevel(levels,player);
            nextLevel = currentLevel;

			// The player's course is shared with the menu.
			player.currentCoarse = Level.CurrentCoarse(levels,player);
            GameMenu.currentCoarse = player.currentCoarse;
                     
			

			// create other...
			camera = new Camera();
			// Camera follows from 1.5 units up and 5 units back.
			camera.SetDistance(new Vector3(0, 1.5f,-5f));
			
			SoundHandler.Init(this);
			SoundHandler.LoadAllSounds();
			
			// create our new counter

			counter = new Counter();
			
            // basic stuff mostly

			if (GameSetup.isSmoke)
			{
				smoke = new SmokeParticles(rand);
			}

			if (GameSetup.isLavaFlame)
			{
				lavaFlame = new LavaFlamesParticles(rand);
			}

			if (GameSetup.isStones)
			{
				stones = new StonesParticles(rand);
			}

			if (GameSetup.isSnowing)
			{
				snowing = new SnowingParticles();
			}

			
			
			if (GameSetup.isDust)
			{
				dust = new Sparks();
			}
			if (GameSetup.isRailsparks)
			{
				railsparks = new Sparks();
				railsparks.SetAsRailsparks();
			}
			
			if (GameSetup.isSky)
			{
				sky = new SkyBox();
				sky.CalcSphere();
			}
			
			if (GameSetup.isStars)
			{
				// Star count by grade: 500 at Min, 1000 at Low, 5000 at Mid, 6000 at High, 7000 at
				// Max.
				int numStars = 5000;
				switch (GameSetup.computerPerformance)
				{
					case GameSetup.Grade.Min:
						numStars = 500;
						break;
					
					case GameSetup.Grade.Low:
						numStars = 1000;
						break;
					
					case GameSetup.Grade.Mid:
						numStars = 5000;
						break;
					
					case GameSetup.Grade.High:
						numStars = 6000;
						break;
					
					case GameSetup.Grade.Max:
						numStars = 7000;
						break;
				}

				stars = new Stars(rand,numStars);
			}

			if (GameSetup.isSun)
			{
				sun = new Sun();

			}

			if (GameSetup.isScreenPass)
			{
				// Full-screen overlay covering the whole view, 0..1 in both directions.
				screenPassLevel = new Logo(0,0,1,1,"misc/levelpass2.png",false);
				screenPassLevel.CreateLogo();
			}

			// fade up at start
			blanker = new BlankScreen();

			// Masking is started on the mask later, in InitMenuStart and during camera zoom
			// events.
			wideScreenMask = new WideScreenMask();

			TextObject.InitFont(TextObject.FontType.glansig);
		} // end of initstart

		public void DummyPlayer()
		{
			// Makes an in-memory player without reading a file. Levels are then checked against
			// it.
			player = new PlayerData();
			
			player.CheckCurrent(levels);

			scoreObj = new Score();
			
		}

		public void InitPlayer()
		{
			// Loads the saved player from a fixed file in the player folder.
			player = new PlayerData(GameSetup.executablePath+"/"+GameSetup.playerPath+"/testplayer.plr");
			player.CheckCurrent(levels);
			
			scoreObj = new Score();
			
		}

		public void MakeNewPlayer()
		{
			// Saves a fresh player to the fixed file, then loads it back, so the in-memory player
			// matches what is on disk.
			player = new PlayerData();
			
			player.SaveToFile(GameSetup.executablePath+"/"+GameSetup.playerPath+"/testplayer.plr");
			player = new PlayerData(GameSetup.executablePath+"/"+GameSetup.playerPath+"/testplayer.plr");
			player.CheckCurrent(levels);

			scoreObj = new Score();
			
		}


		// level has been selected, let's init level
		public void InitLevelStart()
		{
			// Builds the selected level on each level pass of Main. It records the attempt, saves
			// the player, sets level mode, then creates terrain, lava, particles, lake, coaster,
			// power-ups and ball at grade-dependent detail. It ends by starting the level track
			// and resetting the mouse, timer and laps.
			player.LevelTried(currentLevel);
			
			currentLevel.recordTimeTmpString = player.RecordTimeString(currentLevel);
			
			// The per-run statistics are zeroed. UpdateMeans fills them during the ride, and
			// SetVictory compares them with records.
			currentLevel.rpmMeanTmp = 0d;
			currentLevel.rpmMeanTimeTmp = 0d;
			currentLevel.rpmMaxTmp = 0;
			currentLevel.speedMaxTmp = 0;
			currentLevel.speedMeanTimeTmp = 0;
			currentLevel.speedMeanTmp = 0;

			// save player data before leving!
			player.SaveToFile();

			// nextLevel points back here, so a restart or lost run returns to the same level
			// unless SetVictory picks another.
			nextLevel = currentLevel;

			// Any intro or cut-scene mask is removed for play.
			wideScreenMask.SetIsUnmasked();

			// Counter is reset for the level countdown and start info.
			counter.ResetAtLevelStart();

			// set level mode for all subsystems
			SetLevelMode();

			CommonTasks.FlushTextureArray();

			// do fog-factor and ground-grid here
			int lowerGridFact = 1;
			int gridHeightFacet = 1;
			float influenceQuality = 1;
			fogFactor = 1;

			// Levels use coarser ground than the menu at the same grade (16 at Min down to 1 at
			// Max). Every grade except Min turns isUseMini on.
			switch (GameSetup.computerPerformance)
			{
				case GameSetup.Grade.Min:
					GameSetup.useMiniDistance = 200;
					lowerGridFact = 16;
					gridHeightFacet = 2;
					influenceQuality = 0.5f;
					fogFactor = 0.3f;
					GameSetup.isUseMini = false;
					break;
		
				case GameSetup.Grade.Low:
					GameSetup.useMiniDistance = 200;
					lowerGridFact = 8;
					gridHeightFacet = 1;
					influenceQuality = 0.6f;
					fogFactor = 0.5f;
					GameSetup.isUseMini = true;
					break;
		
				case GameSetup.Grade.Mid:
					GameSetup.useMiniDistance = 250;
					lowerGridFact = 4;
					gridHeightFacet = 1;
					influenceQuality = 0.9f;
					fogFactor = 0.8f;
					GameSetup.isUseMini = true;
					break;
		
				case GameSetup.Grade.High:	
					GameSetup.useMiniDistance = 300;
					lowerGridFact = 2;
					gridHeightFacet = 1;
					influenceQuality = 1f;
					fogFactor = 1f;
					GameSetup.isUseMini = true;
					break;
		
				case GameSetup.Grade.Max:	
					GameSetup.useMiniDistance = 300;
					lowerGridFact = 1;
					gridHeightFacet = 1;
					influenceQuality = 1f;
					fogFactor = 1f;
					GameSetup.isUseMini = true;
					break;
			}

			// initialize light
			light = new LightProperties();
			light.ambient = GameSetup.lightAmbient;
			light.diffuse = GameSetup.lightDiffuse;
			light.specular = GameSetup.lightSpecular;
			light.SetLevel(fogFactor);

			// Sun, stars and light are set to the level's start time.
			counter.SetJulianTime(currentLevel.timeHour,currentLevel.timeMinute,light,sun,stars);

			// Start hour for the level. UpdateWorld then moves the hour forward with ride
			// progress.
			levelTimeHour = currentLevel.timeHour + currentLevel.timeMinute / 60;

			GameSetup.worldXSize = currentLevel.worldXSize;
			GameSetup.worldZSize = currentLevel.worldZSize;
			// World height comes from the level's x size through GameSetup.GetWorldHeight, and
			// water height follows from it as on the menu.
			GameSetup.worldHeight = GameSetup.GetWorldHeight(currentLevel.worldXSize);
			GameSetup.waterHeight = GameSetup.worldHeight/GameSetup.waterHeightDivider;
			
		    camera.SetLens();
		    camera.BuildView();
	
			GameSetup.useMiniDistance = 2000;

		    // Levels use sub-grids of 16, twice the menu's 8.
		    GameSetup.worldSubGridSize = 16;

			// create our ground mesh
			if (groundMap != null)
				groundMap.DisposeVertexBuffer();

			if (lava != null)
				lava.DisposeVertexBuffer();
			
			// Level ground starts from an overlay image. The world map is added at the level's
			// position on the island.
			groundMap = new GroundMap(GameSetup.worldXSize,GameSetup.worldZSize,lowerGridFact,GameSetup.worldHeight,"overlay.jpg");
			groundMap.AddWorldMap(currentLevel.worldPos.X,currentLevel.worldPos.Z,GameSetup.worldMapFilename,false);
			Bitmap waterDepthBMP = groundMap.GenerateDepthBMPFromHeight(GameSetup.waterHeight);
			groundMap.GenerateSubGrid(4,GameSetup.worldSubGridSize,GameSetup.worldSubGridSize);

			if (GameSetup.isDrawGround)
			{
				groundMap.CreateVertexBuffer(device,
					new VertexDeclaration(device,UserVertexFormats.PNTvertex.elements));
				groundMap.FillVertexBuffer();
				string[] textureFilenames = {"groundsea/rocks1_256.png",
											 "groundsea/grass1_256.png",
					 						 "groundsea/beach1_256.png",
					                         "groundsea/snow_256.dds"}; 
				groundMap.LoadTextures(device,textureFilenames);
				groundMap.subGrid.effect = CommonTasks.CreateEffect(device, "groundtech.fx");
			}


			// The distant terrain is a larger, coarser ground around the level, and the lava is
			// built on it.
			if (GameSetup.isDistantTerrain)
			{
				bool savedUseMini = GameSetup.isUseMini;						
				if (distGroundMap != null)
					distGroundMap.DisposeVertexBuffer();

				GameSetup.isUseMini = false;
				// The distant map covers worldMapSizeFactor times the level area in each
				// direction. isUseMini is off while it is built and restored at the end.
				distGroundMap = new GroundMap(GameSetup.worldXSize*GameSetup.worldMapSizeFactor,
					GameSetup.worldZSize*GameSetup.worldMapSizeFactor,
					gridHeightFacet,
					GameSetup.worldHeight,
					GameSetup.worldMapFilename);

				// Half the level's sub-grid size keeps the larger distant map's draw groups
				// coarse.
				distGroundMap.GenerateSubGrid(4,GameSetup.worldSubGridSize/2,GameSetup.worldSubGridSize/2);

				distGroundMap.CreateVertexBuffer(device,
					new VertexDeclaration(device,UserVertexFormats.PNTvertex.elements));
				distGroundMap.FillVertexBufferDistantMap(currentLevel,true);
				string[] textureFilenames = {"groundsea/rocks1_256.png",
												"groundsea/grass1_256.png",
												"groundsea/beach1_256.png",
												"groundsea/snow_256.dds"}; 
				distGroundMap.LoadTextures(device,textureFilenames);
				// Texture tiling is multiplied by the same factor as the map, so ground textures
				// keep their scale on screen.
				distGroundMap.textureTileScale = distGroundMap.textureTileScale*GameSetup.worldMapSizeFactor;
				distGroundMap.subGrid.effect = CommonTasks.CreateEffect(device, "groundtech.fx");
				
				// Level lava starts at the level's own starting fraction and sits 1/100 of world
				// height lower.
				lava = new LavaMap(distGroundMap,gridHeightFacet,"volcanoislandLavaMap.png");
				lava.textureTileScale = 64;
				lava.lavaFraction = currentLevel.lavaFrationStart;
				lava.wantedLavaFraction = currentLevel.lavaFrationStart;
				lava.heightMult = 1f;
				lava.heightAdd = -GameSetup.worldHeight/100f;
				lava.GenerateSubGrid(4,GameSetup.worldSubGridSize/2,GameSetup.worldSubGridSize/2);
				lava.CreateGraphics(device,true,currentLevel);
				GameSetup.isUseMini = savedUseMini;
			}

			// create particle systems
			if (currentLevel.indexNum == 87804)
			{
				// The level with indexNum 87804 uses the eruption setup, and its particle budget
				// is not reduced by quality.
				stones.InitLevelEruption(currentLevel);
				stones.maxNumParticles = (int)((float)stones.maxNumParticles);
				stones.FillVertexBuffer(rand);
			}
			else
			{
				// Other levels use the normal setup, with the budget scaled by influenceQuality.
				stones.InitLevel(currentLevel);
				stones.maxNumParticles = (int)(stones.maxNumParticles*influenceQuality);
				stones.FillVertexBuffer(rand);
			}

			if (currentLevel.indexNum == 87804)
			{
				smoke.InitLevelEruption(currentLevel);
				smoke.maxNumParticles = (int)((float)smoke.maxNumParticles);
				smoke.FillVertexBuffer(rand);
			}
			else
			{
				smoke.InitLevel(currentLevel);
				smoke.maxNumParticles = (int)(smoke.maxNumParticles*influenceQuality);
				smoke.FillVertexBuffer(rand);
			}

			if (currentLevel.indexNum == 87804)
			{
				lavaFlame.InitLevelEruption(currentLevel);
				lavaFlame.maxNumParticles = (int)((float)lavaFlame.maxNumParticles);
				lavaFlame.FillVertexBuffer(rand,true);
			}
			else
			{
				lavaFlame.InitLevel(currentLevel);
				lavaFlame.maxNumParticles = (int)(lavaFlame.maxNumParticles*influenceQuality);
				lavaFlame.FillVertexBuffer(rand,false);
			}
			
			// Sparks left over from the previous run are removed.
			if (GameSetup.isDust) dust.KillAll();
			if (GameSetup.isRailsparks) railsparks.KillAll();

			if (GameSetup.isLake)
			{
				if (lake != null) lake.DisposeVertexBuffer();
				lake = new Floorobject(GameSetup.worldXSize,
					GameSetup.worldZSize,
					GameSetup.waterHeight);
				// The level lake is more transparent with depth and has finer waves than the menu
				// lake. Its second wave layer scrolls at an angle.
				lake.alphaDepthFactor = 16f;
				lake.colorDepthFactor = 1f;
				lake.colorDepthMax = 1f;
				lake.textureFilename = "";
				lake.wavesTileFactor = 100f;
				float scrollSpeed = 0.01f;
				lake.scrollSpeed1 = new Vector2(1,0)*scrollSpeed;
				lake.scrollSpeed2 = new Vector2(0.9f,0.43f)*scrollSpeed;
				lake.CalcGrid();
				lake.CreateVertexBuffer(device);
				lake.FillVertexBuffer();
				lake.CreateEffect(device);
				lake.LoadTexture(device);
				lake.SetTexture(device,waterDepthBMP);
				if (lakeFloor != null) lakeFloor.DisposeVertexBuffer();
				lakeFloor = new FloorobjectSimple(GameSetup.worldXSize,GameSetup.worldZSize,
					-3f,light);
				lakeFloor.CalcGrid();
				lakeFloor.CreateVertexBuffer(device);
				lakeFloor.FillVertexBuffer();
				lakeFloor.CreateEffect(device);
			}

			if (GameSetup.isCoaster)
			{
				// The previous level's coaster buffers are released before the new coaster
				// replaces it.
				if (coaster != null) coaster.DisposeAllVertexBuffer();
			
				coaster = new Coaster();
				// Setting the last sort time 10 seconds in the past makes the first frame's
				// one-second check in UpdateWorld pass, so segments are sorted at once.
				coaster.timeSorted = counter.timeSecs-10;

				// Random levels generate a track over the ground and compute segments and
				// railings. Other levels load their coaster file.
				if (currentLevel.isRandom)
				{
					coaster.GenerateRandomCoaster(groundMap);
					coaster.CalcSegments(true);
					coaster.CalcRandomRailings();
				}
				else
				{
					coaster.LoadFromFile(GameSetup.executablePath+"/"+GameSetup.coasterPath+"/"+currentLevel.coasterFilename);
				}


				// Buffers are created, then filled in editor or play form, before effect and
				// textures are attached.
				coaster.CreateVertexBuffers(device);
				coaster.FillSegmentsVertexBuffers(isEditorMode);

				// create segments effect for all
				coaster.CreateSegmentEffect(device);
				// load textures for all
				coaster.LoadTextures(device);
				
				// update editor
					
				editor = new CoasterEditor(coaster);

				// This run's score is zeroed.
				scoreObj.CurrentZero();

				// Help texts come from the level and show the controls of the current devices.
				counter.SetHelpTexts(currentLevel.helpTexts,joystick,mouse);
			}

			if (GameSetup.isPowerUps)
			{
				// create some power-ups
				powerUps = PowerUp.CreateRandomPlacedPowerUps(coaster,currentLevel,ball,rand);
                // populate buffer
				for (int i=0;i < powerUps.Length; i++)
				{
					// Each random power-up borrows the base power-up's buffer, effect and texture,
					// which CreateStandardBuffersEffects made.
					powerUps[i].SetVertexBuffer(basePowerUp);
					powerUps[i].effect = basePowerUp.effect;
				}

				for (int i=0;i < powerUps.Length; i++)
				{
					powerUps[i].texture = basePowerUp.texture;
				}
			}
			
			if (GameSetup.isPlayerBall)
			{
				// The ball goes to the coaster start, and the camera and counter are set up to
				// match.
				ball.PlaceBallAtCoasterStart(coaster,camera,counter);
				ball.SetPropsAfterLostBall();
			}
			else
			{
				// Without a ball the camera starts at the configured position, placed on the
				// ground.
				camera.pos = GameSetup.startPosition;
				camera.PlaceOnGround(groundMap,100);
			}
			

						
			// Level music replaces the menu music.
			InitMusic(2);
			StartMusic();
			
			// The mouse is created again and read once, then its deltas are zeroed, so movement
			// made on the menu does not jolt the ball on the first frame.
			mouse.Create(this);
			mouse.GetMouseData();
			mouse.dx = 0;
			mouse.dy = 0;
			mouse.dz = 0;
			
			
			// The player's course is taken from the level now being played.
			player.currentCoarse = currentLevel.CurrentCoarse(player);

			counter.StartInfoTextsAtStart();
			
			// The level timer starts from the level's timerStart and the total time from zero.
			// Both are then counted in UpdatePlayerBall.
			ball.rollinProp.levelTime = currentLevel.timerStart;
			ball.rollinProp.levelTimeTotal = 0;

			// Lap counting starts over for this run.
			currentLevel.lapCount = 0;
			currentLevel.isLapsCounted = false;

		} // end of initStart

		private void Render()
		{
			// Draws one frame in a fixed order: sky, stars and sun; lake floor; lava; distant and
			// near ground; grass; power-ups, torus and ball; menu coasters; opaque coaster
			// segments; lake; transparent segments; particles; then the on-screen display, menu,
			// blanking, mask, editor info and result screen. Skipped entirely while paused, lost
			// or resizing.
			if (device == null) return;

			// A frame right after a resize is also skipped, because CheckDevFormState is
			// rebuilding the device state at that point.
			if (pause | isDevLost | isResizing | isWasResizing) return;

			// Zero unless the end-credits quake is running; then it shifts distant ground, lava
			// and ground together.
			Vector3 quakeOffset = new Vector3();

			
			
			// update effect with all new stuff

			if (GameSetup.isDistantTerrain & isLevelMode)
			{
				// always update 
				if (groundMap.isGroundModifiersHasChanged)
					distGroundMap.UpdateEffectGroundModifiers();
				// Distant ground effect is refreshed every level frame, and its modifiers whenever
				// the near ground's modifiers changed.
				distGroundMap.UpdateEffect(camera,light);

				if (currentLevel.indexNum == 87804 & 
					counter.displayEndCreditsCounter > 0)
				{
					// Random shake of up to 3 units sideways, plus a sinking that grows with the
					// credits timer and a ±10 jitter. Example: worldHeight 400 and timer 5 give y
					// = -10 ± 10.
					quakeOffset = new Vector3((float)(rand.NextDouble()*2-1)*3,
						-counter.displayEndCreditsCounter * GameSetup.worldHeight / 200f 
						+((float)(rand.NextDouble()*2-1))*10
						,(float)(rand.NextDouble()*2-1)*3);
					distGroundMap.UpdateEffectWorldPos(camera,quakeOffset);
				}
			}

			if (GameSetup.isDrawGrass) grass.UpdateEffect(camera,light,counter);
		
			if (GameSetup.isSnowing) snowing.UpdateEffect(camera,light,counter);
			if (GameSetup.isSmoke) smoke.UpdateEffect(camera,light,counter);
			if (GameSetup.isLavaFlame) lavaFlame.UpdateEffect(camera,light,counter);
			if (GameSetup.isStones) stones.UpdateEffect(camera,light,counter);
			if (GameSetup.isDust) dust.UpdateEffect(camera,light,counter);
		
			if (GameSetup.isSky) sky.UpdateEffect(camera,light,counter);
			if (GameSetup.isStars) stars.UpdateEffect(camera,light,counter);

			if (GameSetup.isLake)
			{
				// update effect    
				lake.UpdateEffect(camera,light,counter);
				
				// update effect of lake under terrain
				lakeFloor.UpdateEffect(camera,light,counter);
			}

			if (GameSetup.isPlayerBall & !isMenuMode) ball.UpdateEffect(camera,light,counter);
			if (GameSetup.isBallTorus & !isMenuMode) torus.UpdateEffect(ball.ride,ball.rollinProp,
				                                                        ball.move,camera,light,counter);
		   
			if (blanker.isBlanking) blanker.UpdateEffect(camera,light,counter);

			if (wideScreenMask.isMasked) wideScreenMask.UpdateEffect(camera,light,counter);
            
			if (GameSetup.isScreenPass)
			{
				if (!isMenuMode | isInGameMenu)
					screenPassLevel.UpdateEffect(camera,light,counter);
			}
			
			if (GameSetup.isSun) sun.UpdateEffect(camera,light,counter);

			
			
			// The screen is cleared to fog colour only when no sky is drawn or the camera is under
			// water. Otherwise the sky covers the whole background.
			if (!GameSetup.isSky | light.isUnderWater)
			{
				device.Clear(ClearFlags.Target | ClearFlags.ZBuffer,
					light.fogColor.ToArgb(), 1.0f, 0 );
				
			}
			// Everything below up to EndScene goes into one scene.
			device.BeginScene();


			// Sky, stars and sun are hidden under water, where the fog-coloured clear shows
			// instead.
			if (GameSetup.isSky & !light.isUnderWater) sky.DrawSky(device);
			if (GameSetup.isStars & !light.isUnderWater) stars.DrawParticles(device);
			if (GameSetup.isSun & !light.isUnderWater) sun.DrawPrimitives(device,counter);
			
			// draw underwater first
			lakeFloor.DrawPrimitives(device,counter);

			// Lava is drawn only when more than 30% raised. Its effect is committed after the
			// quake offset is applied, so the offset takes effect this frame.
			if (lava.lavaFraction > 0.3f)
			{
				lava.UpdateEffect(camera,counter,light);

				if (currentLevel.indexNum == 87804 & 
					counter.displayEndCreditsCounter > 0)
				{
					lava.UpdateEffectWorldPos(camera,quakeOffset);
				}

			
				lava.subGrid.effect.CommitChanges();
				lava.DrawGroundMap(device,counter);
			}

			// Distant ground is drawn only in level mode, because only InitLevelStart builds it.
			if (GameSetup.isDistantTerrain & isLevelMode)
			{
				distGroundMap.DrawGroundMap(device,counter);
			}

			// Near ground is drawn after the lava and distant map, with any quake offset applied
			// before commit.
			if (GameSetup.isDrawGround)
			{

				if (groundMap.isGroundModifiersHasChanged)
					groundMap.UpdateEffectGroundModifiers();
				groundMap.UpdateEffect(camera,light);

				if (currentLevel.indexNum == 87804 & 
					counter.displayEndCreditsCounter > 0)
				{
					groundMap.UpdateEffectWorldPos(camera,quakeOffset);
				}

				groundMap.subGrid.effect.CommitChanges();
				groundMap.DrawGroundMap(device,counter);
			}

			if (GameSetup.isDrawGrass) grass.DrawSubGrid(device,counter);

			if (GameSetup.isPowerUps)
			{
				//  Draw the powerups
				device.RenderState.CullMode = Cull.Clockwise;

				for (int i=0; i < powerUps.Length; i++)
				{
					if (powerUps[i].isVisible & powerUps[i].isAlive)
					{
						powerUps[i].UpdateEffect(camera,light,counter);
						powerUps[i].effect.CommitChanges();
						powerUps[i].DrawPrimitives(device,counter);
					}
				}

				device.RenderState.CullMode = Cull.CounterClockwise;
			}
			
			if (GameSetup.isBallTorus & !isMenuMode)
			{
				torus.DrawPrimitives(device,counter);
			}
			if (GameSetup.isPlayerBall & !isMenuMode)
			{
				ball.DrawPrimitives(device,counter);
			}
                    
			
			// draw little coasters on menu
			
			if (isMenuMode & !isInGameMenu)
			{			
				// Menu coasters are white. Locked levels that are not start points are tinted red.
				for (int i=0; i < coastersSmall.Length; i++)
				{
					ColorValue color = new ColorValue(1f,1f,1f);
					if (!levels[i].isAvailable & !levels[i].isStartPoint)
						color = new ColorValue(1f,0.5f,0.5f);
					// The player's current level pulses. mCol is flipped on odd values and mapped
					// by 1.5*m + 0.4, so m in 0..1 gives 0.4..1.9. Green is doubled for open
					// levels, red for locked ones.
					if (levels[i].IsCurrent(player))
					{
						float period = 1f;
						float mCol = FMath.Remainder(counter.timeSecs*period);
						if (FMath.isOdd(counter.timeSecs*period))
							mCol = 1f - mCol;
						mCol = 1.5f*mCol + 0.4f;
						color = new ColorValue(mCol,mCol*2,mCol);
						if (!levels[i].isAvailable & !levels[i].isStartPoint)
							color = new ColorValue(mCol*2,mCol,mCol);
					}
					coastersSmall[i].UpdateEffectSmallCoaster(camera,light,counter,color);
					coastersSmall[i].effect.CommitChanges();
					coastersSmall[i].DrawPrimitives(device,counter);
				}
			}

			//////// call all segment drawings in order

			if (GameSetup.isCoaster)
			{
				// draw opaque segments

				coaster.DrawOpaqueSegments(device,camera,light,counter);

				// In editor mode the selected segment is drawn in editor form over the opaque
				// track.
				if (isEditorMode) coaster.DrawEditorSegments(editor.currentSegment,
															 device,camera,light,counter);
			}
		
			// The lake is drawn with culling off so its surface shows from above and below. It
			// comes after opaque geometry and before transparent segments.
			if (GameSetup.isLake) 
			{
				// draw lake (have to dosable culling)
				device.RenderState.CullMode = Cull.None;		
				lake.DrawPrimitives(device,counter);		
				device.RenderState.CullMode = Cull.CounterClockwise;
			}
			
			// draw transparent segments
			if (GameSetup.isCoaster)
			{
				// Transparent segments go after the lake, so the water shows through them.
				coaster.DrawTransparentSegments(device,camera,light,counter);
			}
			
         
			if (GameSetup.isSnowing) snowing.DrawParticles(device);
			if (GameSetup.isStones) 
			{
				if (isMenuMode )
					stones.DrawParticles(device);
				else
				{
					// In a level, the stone particles are drawn only when the camera is more than
					// 1800 units from where they were emitted.
					Vector3 dvector = camera.pos - stones.initialPos;
					float dist = dvector.Length();
					if (dist > 1800)
						stones.DrawParticles(device);
				}
			}

			if (GameSetup.isLavaFlame) lavaFlame.DrawParticles(device);
			if (GameSetup.isSmoke) smoke.DrawParticles(device);            
			if (GameSetup.isDust) dust.DrawParticles(device,counter);
			// Rail sparks update and commit their effect here in Render, not in the effect loop
			// above.
			if (GameSetup.isRailsparks) 
			{
                railsparks.UpdateEffect(camera,light,counter);
				railsparks.effect.CommitChanges();
				railsparks.DrawParticles(device,counter);

			}

			// Counter timing is queried every frame, with false passed while the intro runs.
			counter.QueryCounter(!isIntro);

			// The level overlay is not drawn during the intro, and on the menu it is drawn only
			// for the in-game menu.
			if (GameSetup.isScreenPass)
			{			
				if (!isIntro)
				{
					if (!isMenuMode | isInGameMenu)
						screenPassLevel.DrawPrimitives(device,counter);
				}
			}

			// do not draw when vic/lost

			if (GameSetup.isDisplayScore & !isEditorMode & !counter.isZoomOutEvent)
			{
				// Score, countdown and progress are shown only in levels, outside the editor and
				// outside cinematic zoom-outs. Countdown and progress disappear once the level is
				// won or lost.
				if (!isMenuMode)
				{
					counter.DisplayScore(device,ball.rollinProp,joystick,
						ball.ride.isWrongDirection,currentLevel,ball,camera,light,
						!isVictory & !isLostLevel);
					
					if (!isVictory & !isLostLevel)
					{
						counter.DisplayCountdown(device,camera,light);

						// count lap progress
						float lapProgress = ball.ride.segmentNum / (float)(coaster.nSegments-2);

						// Lap progress is the segment index over nSegments-2. Example: segment 50
						// of a 102-segment track gives 50/100 = 0.5.
						counter.DisplayProgress(lapProgress,progressbar,progressdot,
							                    device,camera,light,emptyTexture);
					}
					


				}
			}

			// After the escape event on level 87804, the end-of-game text shows until a normal
			// victory replaces it.
			if (isEscapeIslandVictory & currentLevel.indexNum == 87804
				& !isVictory)
				counter.DisplayEndOfGameText(device,camera,light);
					
			
			if (isIntro)
			{
				Intro.RenderText(device,counter,camera,light);
			}
			
			// The menu is drawn only once the intro has ended.
			if (isMenuMode)
			{
				if (!isIntro)
					GameMenu.RenderMenu(device,camera,light,counter,currentLevel,
					                    player,mouse,joystick,this);
				
			}

			    // display our blanking screen

			if (blanker.isBlanking) blanker.DrawPrimitives(device,counter);               
			// Blanking and masking advance every frame, whether or not they are drawn, so fades
			// and masks finish on time.
			blanker.UpdateBlanking(counter);

				//display widescreen mask

			if (wideScreenMask.isMasked) wideScreenMask.DrawPrimitives(device,counter);               
			wideScreenMask.UpdateMasking(counter);

			// display editor game-mode is on

			if (isEditorMode)
			{	                    
				counter.DisplayEditorMode(editor, coaster);
			}									

			if (GameSetup.isDisplayStats) counter.DisplayStats();


			// display Level-finished screen

			if (isVictory | isLostLevel)
				FlyScreen.RenderVictoryLostScreen(currentLevel,
                                                  scoreObj,counter,
				                                  light,camera,device);

			// The scene closes before Present.
			device.EndScene();
			
			try
			{
				// A lost device at Present only sets isDevLost. The next CheckDevFormState handles
				// it, and Render skips frames until then.
				device.Present();
			}
			catch (DeviceLostException)
			{
				isDevLost = true;
			}

		} //end of Render

		protected override void OnPaint(System.Windows.Forms.PaintEventArgs e)
		{
			// The paint event draws a frame only after light, counter and camera exist, which is
			// once InitFirstStart and a first menu or level pass have run.
			if ((light != null)&(counter != null)&(camera != null))
				Render();
		} // end of OnPaint

		protected override void OnResize(System.EventArgs e)
		{
			// Minimising or hiding the window pauses both UpdateWorld and Render.
			pause = (WindowState == FormWindowState.Minimized || Visible == false);
		}

		/// <summary>
		/// Switches every subsystem to play: clears quake, quit timer and escape state, starts the
		/// level-start camera zoom, and turns on the ball, coaster and power-up switches that
		/// Render and UpdateWorld test. It also ends the intro and frees the ball from any forced
		/// stop.
		/// </summary>
		public void SetLevelMode()
		{
			camera.quakeCounter = 0;
			counter.quitLevelIn = -1;		
			isEscapeIslandVictory = false;

			isLevelStart = true;		
			camera.InitZoomInAtLevelStart();

			isLevelMode = true;
			isMenuMode = false;
			GameSetup.isMenuMode = false;
			// These GameSetup switches are shared with other classes, so they turn the ball,
			// coaster and power-ups on for the whole program.
			GameSetup.isPlayerBall = true;
			GameSetup.isCoaster = true;
			GameSetup.isPowerUps = true;
			isIntro = false;

			ball.rollinProp.isStopAllMovement = false;
			ball.rollinProp.isForceBreakToZero = false;
			
			counter.isZoomOutEvent = false;
		}
		/// <summary>
		/// The reverse of SetLevelMode: menu flags on, in-game menu closed, and the ball, coaster
		/// and power-up switches off. The level's coaster and power-ups are then no longer updated
		/// or drawn.
		/// </summary>
		public void SetMenuMode()
		{
			camera.quakeCounter = 0;
			counter.quitLevelIn = -1;	
			isEscapeIslandVictory = false;

			GameMenu.isInGameMenu = false;
			isInGameMenu = false;
			isMenuMode = true;
			isLevelMode = false;
			GameSetup.isMenuMode = true;
			GameSetup.isPlayerBall = false;
			GameSetup.isCoaster = false;
			GameSetup.isPowerUps = false;
		}

		public void UpdateWorld()
		{
			// Advances the game one frame: input, lava events, time of day, lava, result screens,
			// menu or level control, lighting, counter, visibility culling and music. Does nothing
			// while paused, lost or resizing.
			if (pause | isDevLost | isResizing) return;           // don not do anything if device is lost or paused

			// update frame rate statistics for auto detect setting
			CheckFrameRate(counter,isIntro);

			// check input devices
			if (!isMenuMode & GameSetup.isUseKeyboard | isMenuMode & GameSetup.isUseMenuKeyboard)
			{
				// Each device is read only if enabled for the current mode. The level settings
				// apply in play, the menu settings on menus.
				KeyboardHandler.CheckKeyboard();	
			}
			if (!isMenuMode & GameSetup.isUseJoystick | isMenuMode & GameSetup.isUseMenuJoystick)
			{
				joystick.GetJoystickData();
			}
			if (!isMenuMode & GameSetup.isUseMouse | isMenuMode & GameSetup.isUseMenuMouse)
			{
				mouse.GetMouseData();
			}
			
			// if we are on mission return to counting of volcanoe height
			if (isLevelMode & !isInGameMenu & !isEditorMode)
			{
				// On level 87804 the wanted lava fraction creeps up by 0.01 per second, capped at
				// 1, or 1.1 after the escape event. Example: from 0.5 at dt 0.02 it reaches 1
				// after about 50 seconds.
				if (currentLevel.indexNum == 87804)
				{
					lava.wantedLavaFraction = lava.wantedLavaFraction + counter.dt*0.01f;
					if (isEscapeIslandVictory)
					{
						if (lava.wantedLavaFraction > 1.1f) lava.wantedLavaFraction = 1.1f;
					}
					else
					{
						if (lava.wantedLavaFraction > 1) lava.wantedLavaFraction = 1;
					}


					if (isEscapeIslandVictory)
					{
						// First frame after the escape event: lava goes to 1, the camera quakes,
						// an explosion plays, and a zoom-out to a fixed far point begins.
						if (lava.lavaRaiseEventNr == 0)
						{
							counter.displayEndCreditsCounter = 0;
							lava.lavaRaiseEventNr++;
							lava.wantedLavaFraction = 1;
							camera.Quake(100,1);
							SoundHandler.PlaySound(SoundHandler.SoundType.explosion);
							SoundHandler.Volume(SoundHandler.SoundType.explosion,100);

							//  ************  cinematic camera
      						camera.FollowBallLookAtPointInit();
							counter.zoomOutPosition0 = camera.pos;
							counter.zoomOutPosition1 = new Vector3(
								2400,
								1900,
								2500);
							// An endless zoom length means this zoom-out is not ended by its timer
							// in UpdatePlayerBall.
							counter.zoomOutTimeLength = float.MaxValue;
							counter.zoomOutTimer = 0;
							counter.zoomOutTimeDelayFactor = 1f;
							counter.isZoomOutEvent = true;

							
						}
						// The credits timer keeps running and feeds the sinking of the quake
						// offset in Render.
						counter.displayEndCreditsCounter = counter.displayEndCreditsCounter + counter.dt;
						camera.UpdateQuake(rand,counter);
					}
				}
				
				if (currentLevel.indexNum == 25200)
				{
					// On level 25200 the lava rises in steps. Whenever levelTime divided by 30 (as
					// an int) exceeds the number of raises so far, wanted lava goes up by 0.11.
					// Example: levelTime 61 gives 2, so with one raise done a second follows.
					if ((int)(FMath.Floor(ball.rollinProp.levelTime)/30) > 
						lava.lavaRaiseEventNr)
					{
						lava.wantedLavaFraction = lava.wantedLavaFraction + 0.11f;		
						lava.lavaRaiseEventNr ++;
						SoundHandler.PlaySound(SoundHandler.SoundType.explosion);
				
						counter.isZoomOutEvent = true;
						camera.FollowBallLookAtPointInit();
					
						wideScreenMask.StartMasking(counter);
						counter.zoomOutPosition0 = camera.pos;

						Vector3 zpos;
						// Each raise zooms the camera out to a farther point. Raises past the
						// fourth reuse the fourth point.
						switch (lava.lavaRaiseEventNr)
						{
							case 1: zpos = new Vector3(
										2400,
										1900,
										2475);
								break;

							case 2: zpos = new Vector3(
									2137,
									2243,
									2283);	
								break;

							case 3: zpos = new Vector3(
									1685,
									2577,
									2181);	
								break;
							
							case 4: zpos = new Vector3(
									450,
									3360,
									1794);	
								break;							
							
							default: zpos = new Vector3(
									        450,
									        3360,
									        1794);	
								break;
						} //end switch

						counter.zoomOutPosition1 = zpos;
						// The zoom lasts 6 seconds and is counted in UpdatePlayerBall using
						// dtTrue.
						counter.zoomOutTimeLength = 6;
						counter.zoomOutTimer = 0;
						counter.zoomOutTimeDelayFactor = 0.01f;
					}
				}
			}

			if (isMenuMode & !isInGameMenu)
			{
				// On the main menu the time of day moves smoothly toward the current level's start
				// hour.
				counter.SetJulianTimeSoft(currentLevel.timeHour + currentLevel.timeMinute / 60,light,sun,stars);
			}
			else
			{
			    float rideProgress;
				// Ride progress as a fraction. On level 53970 it is measured against one lap and
				// not clamped; elsewhere it is against all laps and capped at 1.
				if (currentLevel.indexNum == 53970)
				{
					rideProgress = (currentLevel.lapCount * coaster.nSegments + ball.ride.segmentNum) /
						(float)(coaster.nSegments);
				}
				else
				{
					// Example: 2 laps of 100 segments, lapCount 1 and segment 50 give (100+50)/200
					// = 0.75, so the hour moves 0.75 past the start.
					rideProgress = (currentLevel.lapCount * coaster.nSegments + ball.ride.segmentNum) /
						((float)(currentLevel.laps * coaster.nSegments));
					if (rideProgress > 1) rideProgress = 1;
				}

				float hourSummarized = currentLevel.timeHour + currentLevel.timeMinute / 60 + rideProgress*1f;
				// The hour only ever grows, so the sky does not move back when progress drops.
				if (hourSummarized > levelTimeHour) levelTimeHour = hourSummarized;
				counter.SetJulianTimeSoft(levelTimeHour,light,sun,stars);
				counter.AddMoreStats("TIME: "+levelTimeHour.ToString("N3"));
			}
			
			// Fixed point above the island centre at 70% of map height. In levels it is converted
			// into level coordinates.
			Vector3 lookAtPoint = new Vector3(128,
				GameSetup.worldMapHeight*0.7f,
				128);
			if (isLevelMode)
				lookAtPoint = currentLevel.Map2Level(lookAtPoint);

			Vector3 position = camera.pos - lookAtPoint;
			float distToVolcano = position.Length();
			position.Normalize();
			// lavaBalance is the dot product of the camera's right vector with the unit vector
			// from that point to the camera. Together with the distance it goes to UpdateLava
			// below.
			float lavaBalance = Vector3.Dot(camera.right,position);

			// Menu and level both update the lava every frame. distToVolcano and lavaBalance are
			// the camera's distance and side-facing toward the island centre.
			lava.UpdateLava(groundMap,distGroundMap,stones,smoke,lavaFlame,isLevelMode,counter,rand,
				distToVolcano,lavaBalance,
					currentLevel);
	
			// While a result screen is up, FlyScreen drives the camera and may hand over to the
			// after-level menu.
			if (isVictory | isLostLevel)
			{

				FlyScreen.UpdateVictoryLostScreen(ball,camera,counter,scoreObj,
					currentLevel,joystick,mouse,player,lava);

				// Entering the after-level menu frees the mouse for the menu.
				if (GameMenu.isAfterLevelMenu)
				{
					isMenuMode = true;
					mouse.SetNonExclusive(this);
				}
			 

				if (FlyScreen.screenType == FlyScreen.ScreenType.Score)
				{
					if (FlyScreen.CheckForContinue(KeyboardHandler.state,joystick,mouse) & 
						counter.quitLevelIn <= 0.001f & FlyScreen.removeTextCounter < 0.001f)
					{
						// On the score and record screens, a continue input starts a 3-second text
						// removal, but only once no quit is pending and no removal is running.
						FlyScreen.removeTextCounter = 3f;
					}
				}
				else if (FlyScreen.screenType == FlyScreen.ScreenType.RecordTime)
				{
					if (FlyScreen.CheckForContinue(KeyboardHandler.state,joystick,mouse) &
						counter.quitLevelIn <= 0.001f & FlyScreen.removeTextCounter < 0.001f)
					{
						FlyScreen.removeTextCounter = 3f;
					}
				}
				else if  (FlyScreen.screenType == FlyScreen.ScreenType.LevelInfo)
				{	
					// Once the after-level menu has closed, the level-info screen turns into
					// quitting.
					if (!GameMenu.isAfterLevelMenu)
					{
                        isInGameMenu = false;
						FlyScreen.screenType = FlyScreen.ScreenType.Quiting;
					}
				

					if (FlyScreen.screenType == FlyScreen.ScreenType.Quiting)
					{
						// Quitting waits 2 seconds with a 2-second fade to black. The countdown
						// itself runs in the level branch below.
						counter.quitLevelIn = 2;
						blanker.StartBlanking(counter,2);
					}				
				}

			} // end victory/lost stuff


			if (isMenuMode)
			{
				if (isIntro)
				{
					// The intro runs until it reports the end. Then the widescreen mask starts
					// fading out and the menu takes over on the next frame.
					Intro.UpdateIntro(KeyboardHandler.state,joystick,mouse,camera,counter);
					if (!Intro.isIntroMode)
					{
						// start masking away..
						if (!wideScreenMask.isUnmasking & wideScreenMask.isMasked)
							wideScreenMask.StartUnmasking(counter);
						isIntro = false;
					}
				}
				else
				{
					// start masking away..
					if (wideScreenMask.isMasked & !wideScreenMask.isUnmasking) 
						wideScreenMask.StartUnmasking(counter);

                    // we are on the menu, call update for menu
					isMenuMode = GameMenu.UpdateMenu(KeyboardHandler.state,mouse,joystick,camera,counter,
						this,blanker,levels,ref currentLevel,ourAudio,ball,device,ref player,lava,ref scoreObj);
					// The player's saved level follows whatever the menu selects.
					player.currentLevelIndex = currentLevel.indexNum;


                    
					// The menu has finished. What happens next depends on which menu was open:
					// after-level, in-game or main.
					if (!isMenuMode)
					{
						// we are leaving Menu, but the in-game menu was activated
						// this is coded so that the current level is not modified until the
						// in-game menu ends it's execution
						if (GameMenu.isAfterLevelMenu)
						{
							// After-level menu: control returns to the level, and the mouse is
							// captured again. A restart sets nextLevel to the same level.
							isInGameMenu = false;
							GameMenu.isAfterLevelMenu = false;

							if (GameMenu.isAfterLevelRestartLvl)
							{
								nextLevel = currentLevel;
								mouse.SetExclusive(this);
							}
							mouse.SetExclusive(this);
						}
						else
						{
							// In-game menu: quitting stops music and forces Main to rebuild the
							// menu; continuing closes the menu and captures the mouse.
							if (isInGameMenu)
							{
								// the in-game menu was activated but not the afterlev menu
								if (GameMenu.isInGameQuitLevel)
								{
									StopMusic();
									isChangeRenderLoop = true;
									isMenuMode = true;
									isInGameMenu = false;
								}

								if (GameMenu.isInGameContinueLevel)
								{
									isInGameMenu = false;
									mouse.SetExclusive(this);
								}

							}
							else
							{
								// Main menu left with a level chosen: music stops and Main's loop
								// rebuilds for the level.
								StopMusic();
								isChangeRenderLoop = true;
							}
						}

						// An exit request also ends the inner loop, and Main's outer loop then
						// stops on GameMenu.isExit.
						if (GameMenu.isExit) isChangeRenderLoop = true;
				  }
			  }
			} // end intro/else menu
			else
			{
				// check for in-game menu only if we are in the level

				if (!counter.isStartCountdown & !counter.isStartInfo & !isVictory & !isLostLevel)
				{
					// The in-game menu can open only after start info and countdown and before a
					// result. Opening it silences all sounds, sets up the menu, switches to menu
					// mode and frees the mouse.
					bool wasInGame = isInGameMenu;
					isInGameMenu = GameMenu.CheckForInGameMenu(KeyboardHandler.state,joystick);
					if (wasInGame != isInGameMenu)
					{
						if (isInGameMenu == true)
						{
							SoundHandler.StopAll();
							GameMenu.SetupInGameMenu();
						    // switch to menu mode!!!
							isMenuMode = true;
							mouse.SetNonExclusive(this);


						}
					}
				}
				
				// check for editor mode
                // only if we are in the level
				

				if (KeyboardHandler.keyEditorMode)
				{
					// The editor key toggles once per press. The was-pressed flag stays set until
					// the key is released.
					if (!KeyboardHandler.keyEditorModeWasPressed)
					{
						KeyboardHandler.keyEditorModeWasPressed = true;
						isEditorMode = !isEditorMode;

						blanker.StartUnblanking(counter,1);
						

						if (!isEditorMode)
						{
							// Leaving the editor puts the ball on the segment that was being
							// edited. The index is limited to nSegments-2, the same last index
							// used for lap progress.
							int seg = editor.currentSegment;
							if (seg >= (coaster.nSegments-2) ) seg = (coaster.nSegments-2);
							ball.PlaceBallAtSegment(coaster.segments[seg],camera,0);
						}

						if (isEditorMode)
						{
							// Entering the editor selects the ball's current segment and silences
							// all sounds.
							editor.currentSegment = ball.ride.segmentNum;
							editor.UpdateCurrent(coaster);
					
							SoundHandler.StopAll();
						}
					}
				}
				else
				{
					KeyboardHandler.keyEditorModeWasPressed = false;
				}


				if (isEditorMode)
				{		
					editor.UpdateEditor(ref coaster,KeyboardHandler.state,mouse,camera,device,
						counter,groundMap);
				}

				// check if we should close level and do other stuff ***** main control of coaster!
                
				if (counter.quitLevelIn > 0)
				{
					// Level exit countdown. When it runs out, a victory or restart stays in level
					// mode unless the player chose to go to the menu; anything else returns to the
					// menu.
					counter.quitLevelIn -= counter.dt;

					if (counter.quitLevelIn <= 0)
					{
						// leave level mode!
					
						if ( (isVictory | GameMenu.isAfterLevelRestartLvl) & !GameMenu.isAfterLevelGoMenu)
						{
							isLevelMode = true;
							isMenuMode = false;
						}
						else
						{
							isLevelMode = false;
							isMenuMode = true;
						}
					
						// After a victory the next level becomes current. Flags are cleared, the
						// player is saved, and isChangeRenderLoop makes Main run the matching
						// init.
						if (isVictory) currentLevel = nextLevel;
						isVictory = false;
						isLostLevel = false;
						isChangeRenderLoop = true;
						player.SaveToFile();
						counter.quitLevelIn = -1;
					}
				}

				// main control of coaster!
				if (!isEditorMode & !isMenuMode & !isChangeRenderLoop)
				{
					

					// moving on the coaster
					if (GameSetup.isPlayerBall)
					{
						// Ball physics, sounds and camera run only in normal play: not in the
						// editor, not on a menu, and not once a mode change is pending.
						UpdatePlayerBall(joystick,mouse);
					}

					// Segments are re-sorted against the camera at most once a second.
					if (counter.timeSecs - coaster.timeSorted > 1)
					{
						coaster.SortSegments(camera);
						coaster.timeSorted = counter.timeSecs;
					}

				} // end if edit mode
			} // end editor stuff

			// select what light parameters should be used
			// light: select setup settings: menu, level, underwater
			if (camera.pos.Y <= GameSetup.waterHeight)
			{
				// A camera below the water line selects underwater lighting, with a menu variant
				// for the main menu.
				if (isMenuMode & !isInGameMenu) light.SetMenuUnderwater();
				else light.SetLevelUnderwater();
			}
			else
			{
				// The after-level menu keeps level lighting although menu mode is on.
				if (isMenuMode & !isInGameMenu & !GameMenu.isAfterLevelMenu) light.SetMenu(fogFactor);
				else light.SetLevel(fogFactor);
			}

			// update counter
			counter.UpdateCounter(ball,currentLevel,scoreObj,player,joystick,mouse,lava);
			// Help text is refreshed only during active play.
			if (isLevelMode & !isLostLevel & !isVictory)
			{
				counter.SetHelpText();
			}


			// update visibility stuff
			if (GameSetup.isDistantTerrain & isLevelMode)
			{
				// Visibility is checked for every object that exists in this mode before Render
				// draws them.
				distGroundMap.subGrid.CheckVisibility(camera);
			}
			if (GameSetup.isDrawGround)
			{
				groundMap.subGrid.CheckVisibility(camera);
			}
			lava.subGrid.CheckVisibility(camera);

			if (GameSetup.isDrawGrass) grass.CheckVisibility(camera);

			if (GameSetup.isLake)
			{
				lake.CheckVisibility(camera);
				lakeFloor.CheckVisibility(camera);
			}

			if (GameSetup.isPlayerBall)
			{
				ball.CheckVisibility(camera);				
			}
			if (GameSetup.isBallTorus)
			{
				torus.CheckVisibility(camera);
			}

			if (GameSetup.isCoaster)
			{
				coaster.CheckSegmentVisibility(camera);
			}

			// Small coasters are checked in every mode, although only the main menu draws them.
			for (int i=0; i < coastersSmall.Length; i++)
			{
				coastersSmall[i].CheckVisibility(camera);
			}

			if (GameSetup.isPowerUps)
			{
				for (int i=0; i < powerUps.Length; i++)
				{
					powerUps[i].CheckVisibility(camera);
				}				
			}

		// check and update music every 1.0 second
		CheckMusic(light.isUnderWater);

		// In debug mode, keys adjust lava and ground modifiers live, and the values are shown in
		// the stats.
		if (GameSetup.DEBUG) 
		{
			lava.ChangeModifiers(KeyboardHandler.state,counter.dt);
			counter.AddMoreStats("lava fraction: (0) "+lava.lavaFraction.ToString("N3"));

			groundMap.ChangeModifiers(KeyboardHandler.state,counter.dt,light);
			counter.AddMoreStats("hazeHeight: (H) "+light.hazeHeight.ToString("N0")
				+", hazeDensity*10000: (T,Y) "+(light.hazeDensity*10000).ToString("N1"));
	
		}

	} // end of method update
		
		// control coaster by the means of a player ball

		public void UpdatePlayerBall(JoystickHandler joystick,MouseKeyboardHandler mouse)
		{
			// speeds at 0 -> 1s = 25 ride-step-steps
			// speeds at 25 m/s -> 1s = 1 ride-step-steps
			// we just want these iterations when the speeds are high, 0.55-0.7 of radius is 
			// max movement per iteration

			int iterations = (int)FMath.Floor(ball.move.speed.Length()*counter.dt/
				          (0.7f*ball.rollinProp.radius))+1;
			// Splits the frame into steps so the ball moves at most 0.7 radius per step, capped at
			// 100 steps. Example: speed 20, dt 0.02, radius 0.5 gives floor(0.4/0.35)+1 = 2 steps
			// of 0.01 s.
			if (iterations > 100) iterations = 100;

			// With iteration switched off the whole frame is one step.
			if (!GameSetup.useIteration) iterations = 1;

			float dtBall = counter.dt/iterations;

			for (int i=0; i < iterations; i++)
			{
				if (GameSetup.isPlayerBall)
				{
					// After a win or loss the ball is braked. Spin stops, and speed shrinks by dt
					// times itself each step. Below 1 it is zeroed and all movement is stopped.
					if (ball.rollinProp.isForceBreakToZero)
					{
						ball.move.angularVel = new Vector3();

						if (ball.move.speed.Length() >= 1)
							ball.move.speed = ball.move.speed - counter.dt*1f*ball.move.speed;
						else
							ball.move.speed = new Vector3();

						if (ball.move.speed.Length() < 1)
						{
							ball.rollinProp.isForceBreakToZero = false;
							ball.rollinProp.isStopAllMovement = true;
						}
					}

					// do not procede if we have won the level
					// this will stop ball dead from now on and do not alter 
					// camera angle etc..
					bool wonLevel = (isVictory | isLostLevel);

					// wonLevel is true on both victory and loss, so the ball stops responding once
					// the level has ended.
					ball.Move(dtBall,joystick,mouse,counter,camera,coaster,groundMap,lava,
						wonLevel,currentLevel);
					// Mean speed and RPM for this run are collected per step.
					currentLevel.UpdateMeans(ball,dtBall);
				
					// dust sparks
					if (GameSetup.isDust)
					{
						// The dust type comes from the segment's surface material; -1 marks
						// contact with the ground instead.
						int surface = coaster.segments[ball.ride.segmentNum].surfaceMaterialType;
						// sliding on ground?
						if (ball.move.contact.isOnGround)
							surface = -1;

						ball.ReleaseDustSparks
							(dust,surface,ball.ride.mixing,rand,counter);
					}

					// rail sparks
					if (GameSetup.isRailsparks)
					{
						ball.ReleaseRailingSparks(railsparks,rand,counter);
					}

					// check if we have lost the ball
					if (ball.move.IsBallLost(ball.ride,ball.rollinProp,groundMap,counter) & !isLostLevel & !isVictory)
					{
						// first find latest starting point before visited
						if (ball.ride.lastStartingPointVisitied > ball.ride.lastSegmentNumVisited)
						{
							// The restart point may not lie beyond the last segment visited.
							ball.ride.lastStartingPointVisitied = ball.ride.lastSegmentNumVisited;
						}

						// then check for checkpoints being under lava - also just care 
						// about the last entry
						// this is somewhat half-assed... but works..
						// first set the startpoint to zero in case no check point is available
						coaster.segments[0].isAStartingPoint = true;
						// Segment 0 is made a starting point, so the search below always has an
						// end.
						bool foundCheckPoint = false;
						while (!foundCheckPoint)
						{
							Vector3 pos = coaster.segments[ball.ride.lastStartingPointVisitied].pos;
							// A restart point is rejected if lava reaches its height or it is not
							// a starting point. Then the scan looks downward for a starting point.
							if (lava.Height(currentLevel,pos.X,pos.Z) >= pos.Y | 
								! coaster.segments[ball.ride.lastStartingPointVisitied].isAStartingPoint)
							{
								// check next lowest non-visited starting point
								for (int j=ball.ride.lastStartingPointVisitied; j >=0 ; j--)
								{
									if (coaster.segments[j].isAStartingPoint)
									{
										ball.ride.lastStartingPointVisitied = j;
										break;
									}
								}
								// The index is then set to segment 0, which was marked as a
								// starting point above, so the next check is against the track
								// start.
								ball.ride.lastStartingPointVisitied = 0;
								
								// starting point is zero at this point.. 
								// check if lava is above zero-point
								pos = coaster.segments[ball.ride.lastStartingPointVisitied].pos;
								// If lava covers even segment 0, the level is lost to lava.
								// Otherwise the next pass of the loop accepts segment 0.
								if (lava.Height(currentLevel,pos.X,pos.Z) >= pos.Y)
								{
									//lavaOverflow - ride
									scoreObj.isLostDueToLava = true;
									SetLost();
									foundCheckPoint = true;
								}
							}
							else
							{
								foundCheckPoint = true;
							}
						}
						
						// Every lost ball counts, including the one that ends the level.
						scoreObj.currentBallsLost++;

						// Unless the level was lost to lava, the screen fades in from white and
						// the ball is placed back on the track.
						if (!scoreObj.isLostDueToLava)
						{
						    // fade up...
						    blanker.StartUnblanking(counter,1,new ColorValue(1,1,1));

                            // this function calls the rest thats necessary with this call
						    ball.PlaceBallAtLastSegment(coaster,camera,counter);						
						    ball.SetPropsAfterLostBall();
						}
					}
				}
				// end ball was present
				
				// update aabb torus
				if (GameSetup.isBallTorus)
				{
					// The torus bounding box follows the ball each step.
					ball.move.UpdateAABB(torus.graphicsNormalizationFactor,torus.AABB,torus.AABBobjectSpace);
				}

				// check for power-up pickups only if there are power ups
				if (GameSetup.isPowerUps)
				{
					for (int j=0; j < powerUps.Length ; j++)
					{
						// check for collison - should register it here, move ball to collision
						// pos an then do the PICKUP event ... takes a moment
						if (powerUps[j].CheckForPickup(ball.move.lastPosition,
							ball.move.position,
							ball.rollinProp.radius))
						{
							// A power-up is picked up if the ball's path from last to current
							// position, at its radius, meets it. PickUp can change ball
							// properties, lava, counter and score.
							powerUps[j].PickUp(ball.move,ball.rollinProp,lava,rand,counter,scoreObj);
						}

					}
				}
				//***** end of power-up

				// check for water-submersion
				if (ball.move.position.Y < GameSetup.waterHeight+ball.rollinProp.radius)
				{
					// The ball is in water once its centre is within one radius of the water line.
					// Example: radius 0.5 and water at 10 means below 10.5.
					ball.move.isInWater = true;
                    
					// use sound to simulate water splash
					if (!ball.move.isWaterSplash)
					{
						ball.move.isWaterSplash = true;
						// One splash per entry into water, sized by falling speed. With radius
						// 0.5, falling faster than 60 is large and faster than 15 is small; slower
						// entries make no sound.
						if (ball.move.speed.Y < -ball.rollinProp.radius*120)
							SoundHandler.PlaySound(SoundHandler.SoundType.splashLarge);
						else if (ball.move.speed.Y < -ball.rollinProp.radius*30)
							SoundHandler.PlaySound(SoundHandler.SoundType.splashSmall);
					}
					else
					{
						// Completely under water, is camera?
						if (camera.pos.Y > GameSetup.waterHeight)
						{
							// While the ball is in water and the camera above it, the
							// rolling-in-water loop plays louder with speed and the underwater
							// ambience fades.
							if (!SoundHandler.IsPlaying(SoundHandler.SoundType.rollingInWater))
							{
								SoundHandler.PlayLoopingSound(SoundHandler.SoundType.rollingInWater);
							}
							
							SoundHandler.FadeUp(SoundHandler.SoundType.rollingInWater,
								                (int)ball.move.speed.Length(),counter.dt);
							
							if (SoundHandler.IsPlaying(SoundHandler.SoundType.underwaterAmbient))
								SoundHandler.FadeAway(SoundHandler.SoundType.underwaterAmbient,counter.dt);
						}
						else
						{
							// With the camera under water too, the rolling sound fades and the
							// underwater ambience fades up to full.
							if (SoundHandler.IsPlaying(SoundHandler.SoundType.rollingInWater))
								SoundHandler.FadeAway(SoundHandler.SoundType.rollingInWater,counter.dt);
							
							if (!SoundHandler.IsPlaying(SoundHandler.SoundType.underwaterAmbient))
							{
								SoundHandler.PlayLoopingSound(SoundHandler.SoundType.underwaterAmbient);
							}							

							SoundHandler.FadeUp(SoundHandler.SoundType.underwaterAmbient,100,counter.dt);
						}
					}
					
				}
				else
				{
					// Leaving the water re-arms the splash and stops both water loops at once.
					ball.move.isWaterSplash = false;
					ball.move.isInWater = false;
					if (SoundHandler.IsPlaying(SoundHandler.SoundType.rollingInWater))
						SoundHandler.Stop(SoundHandler.SoundType.rollingInWater);
					if (SoundHandler.IsPlaying(SoundHandler.SoundType.underwaterAmbient))
						SoundHandler.Stop(SoundHandler.SoundType.underwaterAmbient);
				}
			} // end of iterations
			
			// The surface material is taken from the segment the ball ended on after all steps.
			ball.ride.surfaceMaterialType = coaster.segments[ball.ride.segmentNum].surfaceMaterialType;

			// count heat
			ball.rollinProp.heatValue = ball.rollinProp.heatValue - counter.dt*0.1f;
			// Heat falls by 0.1 per second down to 0, and rises by 0.4 per second times the lava
			// contact fraction up to 1. Example: fraction 0.5 at dt 0.1 adds 0.02 and removes
			// 0.01.
			if (ball.rollinProp.heatValue < 0) ball.rollinProp.heatValue = 0;
			if (ball.move.lavaSubFraction > 0)
			{
				ball.rollinProp.heatValue = ball.rollinProp.heatValue + 
					ball.move.lavaSubFraction*counter.dt*0.4f;
				if (ball.rollinProp.heatValue > 1) ball.rollinProp.heatValue = 1;
			}

			// recharge mojo
			ball.ChargeEnergy(counter);

			// The escape event is checked every frame, even after a win or loss.
			if (currentLevel.CheckForEscapeIslandEvent(ball,coaster,lava,counter))
			{
				SetEscapeIslandVictory();
			}

			if (!isVictory & !isLostLevel & !isMenuMode)
			{
				// A victory or a loss is set at most once, and only while neither has happened and
				// no menu is open.
				if (currentLevel.CheckForVictoryLost(ball,coaster,counter,rand,scoreObj,ref isLostLevel))
				{
					SetVictory();			
				}
				if (isLostLevel)
				{
					SetLost();
				}
			}

			// control camera
			if (GameSetup.isPlayerBall)
			{
				if (!(isLostLevel | isVictory) )
				{

					//  ************  cinematic camera

					if (counter.isZoomOutEvent)
					{
						// Cinematic zoom aims at the island centre, at the lava's current height
						// there. Zoom time uses dtTrue, so it is unaffected by slow motion; when
						// it runs out the widescreen mask fades.
						Vector3 lookatpos = currentLevel.Map2Level(new Vector3(128,
							                                          0,
																	  128));
						lookatpos.Y = lava.Height(currentLevel,lookatpos.X,lookatpos.Z);

						camera.FollowBallLookAtPoint(lookatpos,ball,lava,currentLevel,counter,light,isEscapeIslandVictory);
						counter.zoomOutTimer = counter.zoomOutTimer + counter.dtTrue;
						if (counter.zoomOutTimer >= counter.zoomOutTimeLength)
						{
							counter.isZoomOutEvent = false;
							wideScreenMask.StartUnmasking(counter);
						}
					}
					else if (isLevelStart)
					{
						// The level-start zoom runs until the camera reports it has finished. The
						// start-info state is passed to it.
						bool finished = camera.ZoomInAtLevelStart(ball,groundMap,counter,coaster,
							!counter.isStartInfo);
                        if (finished) isLevelStart = false;
					}
					else
					{
						// Normal play: the camera follows the ball.
						camera.FollowPlayerBall(ball,lava,currentLevel,counter.dt,counter,light);
					}
				}
				
			}




            // update dust view
			if (GameSetup.isDust & isLevelMode)
			{
				// Dead sparks are removed and the survivors rewritten to their buffer each level
				// frame.
				dust.CheckIsAlive(counter);
				dust.FillVertexBuffer();
			}
			if (GameSetup.isRailsparks & isLevelMode)
			{
				railsparks.CheckIsAlive(counter);
				railsparks.FillVertexBuffer();
			}



			// handle sound
			
			float mixingEffectFact = 0f;
			if (ball.ride.isOnSurface)
			{
				float ballRolling = 3*ball.ride.mixing;
				if (ballRolling > 1) ballRolling = 1;
				mixingEffectFact = 1 - ball.ride.mixing;
				if (mixingEffectFact > 1) mixingEffectFact = 1;
				
				
				// Rolling sounds come from spin. angularSpeed is |angularVel|/2, with ground
				// rolling weighted by 3*mixing (max 1) and track rolling by 1-mixing. Example:
				// spin 40 and mixing 0.2 give 20 and 0.6, so ialpha = 36 and ialphaRoll = 16.
				float angularSpeed = ball.move.angularVel.Length()/200*100;
				if (counter.isTimeSlowDown) angularSpeed = angularSpeed*0.3f;
				float iValueGround = angularSpeed*ballRolling;
				// A faint nonzero ground value is raised to 5, so soft rolling is still heard.
				if (iValueGround > 0.1f && iValueGround < 5f) iValueGround = 5f;
				int ialpha = (int)(iValueGround*3);
				if (ialpha > 75) ialpha = 75;
				int ialphaRoll = (int)(angularSpeed*mixingEffectFact);
				if (ialphaRoll > 100) ialphaRoll = 100;
				int freqRoll = (int)(ball.move.angularVel.Length()/200*100000);
				int freqSnow = (int)(ball.move.angularVel.Length()/200*44100);
				// Pitch floors: the marble roll never drops below 30000 Hz and the snow below
				// 15000 Hz. With spin 40 both floors apply, since 20000 and 8820 are lower.
				if (freqRoll < 30000) freqRoll = 30000;
				if (freqSnow < 15000) freqSnow = 15000;
			
			    // In water or in slow motion the roll pitch is halved or cut to a third.
			    if (ball.move.isInWater) freqRoll = freqRoll/2;
				if (counter.isTimeSlowDown) freqRoll = freqRoll/3;
				
				// The marble roll fades out at zero weight. Otherwise it is re-pitched, faded
				// toward its target and started if silent.
				if (ialphaRoll <= 0)
					SoundHandler.FadeAway(SoundHandler.SoundType.marbleRoll,counter.dt/2);
				else
				{
					SoundHandler.SetFreq(SoundHandler.SoundType.marbleRoll,freqRoll);
					SoundHandler.FadeUp(SoundHandler.SoundType.marbleRoll,ialphaRoll,counter.dt/2);
					if (!SoundHandler.IsPlaying(SoundHandler.SoundType.marbleRoll))
						SoundHandler.PlaySound(SoundHandler.SoundType.marbleRoll);
				}
				// The snow sound plays only above a weight of 20, so the 36 of the example above
				// plays it.
				if (ialpha <= 20)
					SoundHandler.FadeAway(SoundHandler.SoundType.snow,counter.dt/2);
				else
				{
					SoundHandler.SetFreq(SoundHandler.SoundType.snow,freqSnow);
					SoundHandler.FadeUp(SoundHandler.SoundType.snow,ialpha,counter.dt/2);
					if (!SoundHandler.IsPlaying(SoundHandler.SoundType.snow))
						SoundHandler.PlaySound(SoundHandler.SoundType.snow);
				}

				// Surface material 3 adds a creak at the roll pitch, as loud as both rolling
				// weights together.
				if (ball.ride.surfaceMaterialType == 3)  // metal!
				{
					SoundHandler.SetFreq(SoundHandler.SoundType.creak,freqRoll);
					SoundHandler.FadeUp(SoundHandler.SoundType.creak,ialphaRoll+ialpha,counter.dt/2);
					if (!SoundHandler.IsPlaying(SoundHandler.SoundType.creak))
						SoundHandler.PlaySound(SoundHandler.SoundType.creak);
				}
				
			}
			else
			{
				// Off the surface, both rolling sounds fade.
				SoundHandler.FadeAway(SoundHandler.SoundType.marbleRoll,counter.dt/2);
				SoundHandler.FadeAway(SoundHandler.SoundType.snow,counter.dt/2);
			}

			if (ball.move.isSpeedBoosting)
			{
				if (!SoundHandler.IsPlaying(SoundHandler.SoundType.revving))
					SoundHandler.PlayLoopingSound(SoundHandler.SoundType.revving);
				SoundHandler.FadeUp(SoundHandler.SoundType.revving,28,counter.dt);
                
				// Engine pitch is spin over maximum spin times 15000, lowered by 30% in water and
				// in slow motion. Example: half the maximum spin gives 7500, then 5250 in water.
				int freq = (int)(ball.move.angularVel.Length()/
					ball.rollinProp.maxAngularSpeed*15000);
	
				if (ball.move.isInWater) freq = (int)(freq*0.7f);
				if (counter.isTimeSlowDown) freq = (int)(freq*0.7f);
				
				SoundHandler.SetFreq(SoundHandler.SoundType.revving,freq);

			}
			else
			{
				SoundHandler.FadeAway(SoundHandler.SoundType.revving,counter.dt);
			}
			if (ball.ride.isOnSurface)
			{
				// Sliding loudness is friction over its maximum times 15, times the track weight.
				// It plays only above 5 and always at 44100 Hz, halved for slow motion and for
				// water.
				float slidingVolume = ball.move.Ffric.Length()/ball.move.FfricMax*15;

				slidingVolume = slidingVolume*mixingEffectFact;
				if (slidingVolume > 5)
				{
					int freqSlide = 44100;

					if (counter.isTimeSlowDown) freqSlide = freqSlide/2;
					if (ball.move.isInWater) freqSlide = freqSlide/2;
				
					
					SoundHandler.SetFreq(SoundHandler.SoundType.sliding, freqSlide);
				
					SoundHandler.FadeUp(SoundHandler.SoundType.sliding,(int)slidingVolume,counter.dt);
					if (!SoundHandler.IsPlaying(SoundHandler.SoundType.sliding))
					{
						SoundHandler.PlayLoopingSound(SoundHandler.SoundType.sliding);
					}
				}
				else
				{
					SoundHandler.FadeAway(SoundHandler.SoundType.sliding,counter.dt);
				}
			}
			else
			{
				SoundHandler.FadeAway(SoundHandler.SoundType.sliding,counter.dt);
			}

			// wind and mix& submerge
			float speed = ball.move.speed.Length();
			
			// Wind loudness is 5 plus twice the speed percentage, and pitch is 48000 plus speed
			// fraction times 100000. Example: half the maximum speed gives 105 and 98000. Under
			// water the wind fades out instead.
			float iValueSpeed = (speed/ball.rollinProp.maxSpeed*100)*2+5;
				
			if (light.isUnderWater)
			{
				SoundHandler.FadeAway(SoundHandler.SoundType.speedWind,counter.dt);
			}
			else SoundHandler.Volume(SoundHandler.SoundType.speedWind,iValueSpeed);
			int freqWind = (int)((speed/ball.rollinProp.maxSpeed)*100000)+48000;

			SoundHandler.SetFreq(SoundHandler.SoundType.speedWind,freqWind);

			if (!SoundHandler.IsPlaying(SoundHandler.SoundType.speedWind))
				SoundHandler.PlayLoopingSound(SoundHandler.SoundType.speedWind);
			
			// check iteration inbetween frames: if we bounced during iteration than play a sound bounce - bounce
			
			if (ball.move.contact.isSBounce)
			{
				// Bounces found during the steps play one sound, with a random pitch from 40000 to
				// 49999 and loudness from bounce strength. Very weak bounces are silent, and the
				// flag is cleared either way.
				if (ball.move.contact.sBounce > 0.01f)
				{
					int freqBounce = 40000+rand.Next(10000);

					if (counter.isTimeSlowDown) freqBounce = freqBounce/2;
					if (ball.move.isInWater) freqBounce = freqBounce/2;
								
					
					SoundHandler.SetFreq(SoundHandler.SoundType.bounce,freqBounce);
					SoundHandler.Volume(SoundHandler.SoundType.bounce,
						ball.move.contact.sBounce*100*1.5f+10);
					SoundHandler.PlaySound(SoundHandler.SoundType.bounce);
				}
				ball.move.contact.isSBounce = false;
			}

			if (ball.move.contact.isSRailingBounce)
			{
				// Railing hits pick a pitch from 30000 to 49999. They do not restart a sound that
				// is still playing.
				int freqBounce = 30000+rand.Next(20000);

				if (counter.isTimeSlowDown) freqBounce = freqBounce/2;
				if (ball.move.isInWater) freqBounce = freqBounce/2;
				
				SoundHandler.SetFreq(SoundHandler.SoundType.bounceRailing,freqBounce);
				SoundHandler.Volume(SoundHandler.SoundType.bounceRailing,
					ball.move.contact.sRailingBounce*100*3 + 20);
				if (!SoundHandler.IsPlaying(SoundHandler.SoundType.bounceRailing))
				{
					SoundHandler.PlaySound(SoundHandler.SoundType.bounceRailing);
				}

				ball.move.contact.isSRailingBounce = false;
			}


			if (ball.move.contact.isSRubbing)
			{
				// Rubbing sets a scrape level and pitch that rise with rub strength, and the flag
				// is cleared for the next frame. Without rubbing the scrape fades.
				SoundHandler.Volume(SoundHandler.SoundType.scrape,
					ball.move.contact.sRubbing*100*3 + 20);

				int freqRub = (int)(ball.move.contact.sRubbing*100000) + 15000;

				if (counter.isTimeSlowDown) freqRub = freqRub/2;
				if (ball.move.isInWater) freqRub = freqRub/2;
				
				SoundHandler.SetFreq(SoundHandler.SoundType.scrape,freqRub);


				if (!SoundHandler.IsPlaying(SoundHandler.SoundType.scrape))
				{
					SoundHandler.PlayLoopingSound(SoundHandler.SoundType.scrape);
				}
				ball.move.contact.isSRubbing = false;
			}
			else
			{
				SoundHandler.FadeAway(SoundHandler.SoundType.scrape,counter.dt,10000);
			}
			
			// A heartbeat loop plays for as long as slow motion is on.
			if (counter.isTimeSlowDown)
			{
				if (!SoundHandler.IsPlaying(SoundHandler.SoundType.heartbeat))
					SoundHandler.PlayLoopingSound(SoundHandler.SoundType.heartbeat);
				SoundHandler.FadeUp(SoundHandler.SoundType.heartbeat,100,counter.dt);
			}
			else
			{
				SoundHandler.FadeAway(SoundHandler.SoundType.heartbeat,counter.dt);
			}



			// count laptime from after start zero-time... and lap count
			
			if (!isVictory & !isLostLevel)
			{
				// reset levelcounter if time left and level timer == 0
			    ball.rollinProp.levelTime = counter.CountLevelTime(ball.rollinProp.levelTime,currentLevel);
				// Both level timers stop once the level is won or lost, so the result screens show
				// the final times.
				ball.rollinProp.levelTimeTotal = counter.CountLevelTimeTotal(ball.rollinProp.levelTimeTotal);
			}

		} //end updatePlayerBall

		// end level stuff::
		public void SetLost()
		{
			// Ends the level as lost: brakes the ball, plays the result track once, silences
			// effects and fills the result texts. A star award can still be earned here, but
			// completion and time awards are zeroed.
			ball.rollinProp.isForceBreakToZero = true;

			StopMusic();
			InitMusic(3);
			StartMusic();
			isLoopMusic = false;



			SoundHandler.StopAll();
			SoundHandler.PlaySound(SoundHandler.SoundType.win);


			// special end level stuff here

			scoreObj.goldAwardLevelCompleted = 0;
			scoreObj.timeLeft = 0;
			scoreObj.goldAwardBeatingTime = 0;
			
			// make a show about being unsuccessful
			string lostCause = "";
			// The cause shown is the first match: time out on a countdown level that was not
			// finished, then the star count if the level asks for stars, then lava, else "failed".
			if (currentLevel.isCountDown & (!scoreObj.isTimeLimitCompleted))
				lostCause = "time out";
			else if (currentLevel.starsToPick > 0)
				lostCause = "stars "+scoreObj.numStarsCollected.ToString()+"/"+
					currentLevel.starsToPick.ToString();
			else if (scoreObj.isLostDueToLava)
					lostCause = "lava overflow";
			else lostCause = "failed";

			FlyScreen.textLevelResult.SetText(lostCause);
		    FlyScreen.textLevelScore.SetText("level failed");
			FlyScreen.textLevelScore.SetColor(Color.Red);
			scoreObj.isLevelCompleted = false;

			FlyScreen.textTimeScore.SetText("");
			// Levels with a gold time (0 or more) show that award as failed.
			if (currentLevel.timeToBeatGold >= 0)
			{
				scoreObj.isCurrentGoldTimeGoldAward = false;
				FlyScreen.textTimeResult.SetText("failed");
			}
			
			FlyScreen.textStars.SetText("Pick-up "+scoreObj.numStarsCollected+"/"+
				currentLevel.starsToPickGold+":");
			FlyScreen.textStarsScore.SetText("");
			// Enough stars still earns the star award on a loss. Credits are given once per level,
			// and never on random levels.
			if (scoreObj.numStarsCollected >= currentLevel.starsToPickGold)
			{
				scoreObj.isCurrentCollectedGoldAward = true;
				FlyScreen.textStarsResult.SetText("completed");
				if (!player.IsLevelGoldStarsAwarded(currentLevel))
				{
					if (!currentLevel.isRandom)
					{
						if (currentLevel.starsPickedGoldScore > 1)
							FlyScreen.textStarsScore.SetText("+"+currentLevel.starsPickedGoldScore+" creds");
						else
							FlyScreen.textStarsScore.SetText("+"+currentLevel.starsPickedGoldScore+" cred");
						player.LevelGoldStarsCompleted(currentLevel);
					}	
				}
				else
				{
					FlyScreen.textStarsScore.SetText("collected");
				}
			}
			else
			{
				scoreObj.isCurrentCollectedGoldAward = false;
				FlyScreen.textStarsResult.SetText("failed");
			}
			
			FlyScreen.textNextLevel.SetText("Try again or select another level"); 
			
			// FlyScreen starts the result screen; isLostLevel then selects it in Render and
			// UpdateWorld.
			FlyScreen.InitFlyScreen();

			isVictory = false;
			isLostLevel = true;

		}

		public void SetVictory()
		{
			// Ends the level as won: brakes the ball, plays the result track once, checks time,
			// RPM and speed records, applies unlocks and awards, and picks the next level.
			ball.rollinProp.isForceBreakToZero = true;

			StopMusic();
			InitMusic(3);
			StartMusic();
			isLoopMusic = false;

			SoundHandler.StopAll();
			SoundHandler.PlaySound(SoundHandler.SoundType.win);

			scoreObj.ballUnlocked = -1;


            
			// calc level stuff
			string recordTime;
			string timeTmpString;



			float bestTime;

			// Compares the total level time with the player's record and returns the texts for the
			// screen.
			scoreObj.isRecordTime = player.CheckLevelTotalTimeForRecord(currentLevel,
				ball.rollinProp.levelTimeTotal,out bestTime,out recordTime,out timeTmpString);


			string bestRPMmax;
			string bestRPMMean;
			string bestSpeedMax;
			string bestSpeedMean;
			string rpmMaxStr;
			string rpmMeanStr;
			string speedMaxStr;
			string speedMeanStr;

			// RPM and speed records are checked in one call. Each record flag goes into the score
			// object.
			player.CheckLevelRPMForRecord(currentLevel,
				currentLevel.rpmMaxTmp,
				(float)currentLevel.rpmMeanTmp,
				currentLevel.speedMaxTmp,
				(float)currentLevel.speedMeanTmp,
				out bestRPMmax,
				out rpmMaxStr,
				out bestRPMMean,
				out rpmMeanStr,
				out bestSpeedMax,
				out speedMaxStr,
				out bestSpeedMean,
				out speedMeanStr,
				out scoreObj.isRecordRPMmax,
				out scoreObj.isRecordRPMMean,
				out scoreObj.isRecordSpeedMax,
				out scoreObj.isRecordSpeedMean);

			// add statistic to player
			// maximum values
			if (currentLevel.rpmMaxTmp > player.rpmMaxPlayer) player.rpmMaxPlayer = currentLevel.rpmMaxTmp;
			// The player's lifetime bests only move up.
			if (currentLevel.rpmMeanTmp > player.rpmMeanPlayer) player.rpmMeanPlayer = (float)currentLevel.rpmMeanTmp;
			if (currentLevel.speedMaxTmp > player.speedMaxPlayer) player.speedMaxPlayer = currentLevel.speedMaxTmp;
			if (currentLevel.speedMeanTmp > player.speedMeanPlayer) player.speedMeanPlayer = (float)currentLevel.speedMeanTmp;

			// results		

			// setup records
			if (scoreObj.isRecordTime)
			{
				// A new record replaces the level's record text shown in later runs.
				currentLevel.recordTimeTmpString = timeTmpString;
				FlyScreen.textRecordTime0.SetText("New record time for this level!");
				FlyScreen.textRecordTime1.SetText("New record: "+timeTmpString);
				FlyScreen.textRecordTime2.SetText("Old record: "+recordTime);
			}
			else
			{
				FlyScreen.textRecordTime0.SetText("Level statistics");
				FlyScreen.textRecordTime1.SetText("Level time: "+timeTmpString);
				FlyScreen.textRecordTime2.SetText("Record time: "+recordTime);
			}
			
			if (scoreObj.isRecordRPMmax)
				FlyScreen.textRecordRPMmax.SetText("New record highest RPM: "+rpmMaxStr);
			else 
                FlyScreen.textRecordRPMmax.SetText("Highest RPM: "+rpmMaxStr+". Record: "+bestRPMmax);

			if (scoreObj.isRecordRPMMean)
				FlyScreen.textRecordRPMMean.SetText("New record mean RPM: "+rpmMeanStr);
			else 
                FlyScreen.textRecordRPMMean.SetText("Mean RPM: "+rpmMeanStr+". Record: "+bestRPMMean);

			if (scoreObj.isRecordSpeedMax)
				FlyScreen.textRecordSpeedMax.SetText("New record highest speed: "+speedMaxStr);
			else 
                FlyScreen.textRecordSpeedMax.SetText("Highest speed: "+speedMaxStr+". Record: "+bestSpeedMax);
			
			if (scoreObj.isRecordSpeedMean)
				FlyScreen.textRecordSpeedMean.SetText("New record mean speed: "+speedMeanStr);
			else 
                FlyScreen.textRecordSpeedMean.SetText("Mean speed: "+speedMeanStr+". Record: "+bestSpeedMean);
			

		
			// set unlock
			if (currentLevel.unLocksGenericUnlock >= 0)
			{
				// A level with an unlock index of 0 or more sets that unlock on the player.
				player.unLocks[currentLevel.unLocksGenericUnlock] = true;
				FlyScreen.textMiscUnlocked.SetText("Feature unlocked:");
				scoreObj.isCurrentMiscUnlocked = true;
			}
			else
				scoreObj.isCurrentMiscUnlocked = false; 

			// set new gets
			scoreObj.isLevelCompleted = true;
			FlyScreen.textLevelResult.SetText("completed");
			FlyScreen.textLevelScore.SetText("");
			FlyScreen.textLevelScore.SetColor(Color.Gold);
			
			
			// Completion credits are paid once per level and not for random levels. A repeat win
			// shows "collected".
			if (!player.IsLevelCompleted(currentLevel))
			{
				if (!currentLevel.isRandom)
				{
					player.LevelCompleted(currentLevel);
					if (currentLevel.scoreCompleted > 1)
						FlyScreen.textLevelScore.SetText("+"+currentLevel.scoreCompleted+" creds");
					else
						FlyScreen.textLevelScore.SetText("+"+currentLevel.scoreCompleted+" cred");
					FlyScreen.textLevelScore.SetColor(Color.Gold);
					scoreObj.goldAwardLevelCompleted = currentLevel.scoreCompleted;
				}
			}
			else
			{
				FlyScreen.textLevelScore.SetText("collected");
			}

			FlyScreen.textTimeScore.SetText("");

			// The gold time is beaten if a countdown level finishes with at least the gold time
			// left, or a count-up level finishes within it.
			if ((currentLevel.isCountDown && (ball.rollinProp.levelTime >= currentLevel.timeToBeatGold))||
				(! currentLevel.isCountDown && (ball.rollinProp.levelTime <= currentLevel.timeToBeatGold)))
			{
				scoreObj.isCurrentGoldTimeGoldAward = true;
				FlyScreen.textTimeResult.SetText("completed");
				if (!player.IsLevelGoldTimeAwarded(currentLevel))
				{
					if (!currentLevel.isRandom)
					{
						if (currentLevel.scoreGoldTime > 1)
							FlyScreen.textTimeScore.SetText("+"+currentLevel.scoreGoldTime+" creds");
						else
							FlyScreen.textTimeScore.SetText("+"+currentLevel.scoreGoldTime+" cred");
						player.LevelGoldTimeCompleted(currentLevel);
						scoreObj.goldAwardBeatingTime = currentLevel.scoreGoldTime;
					}
				}
				else
				{
					FlyScreen.textTimeScore.SetText("collected");
				}

			}
			else
			{
				scoreObj.isCurrentGoldTimeGoldAward = false;
				FlyScreen.textTimeResult.SetText("failed");
			}
			FlyScreen.textStars.SetText("Pick-ups "+scoreObj.numStarsCollected+"/"+
				currentLevel.starsToPickGold+":");
			FlyScreen.textStarsScore.SetText("");
			// Same star award as in SetLost, except that here the credits are also recorded in the
			// score.
			if (scoreObj.numStarsCollected >= currentLevel.starsToPickGold)
			{
				scoreObj.isCurrentCollectedGoldAward = true;
				FlyScreen.textStarsResult.SetText("completed");
				if (!player.IsLevelGoldStarsAwarded(currentLevel))
				{
					if (!currentLevel.isRandom)
					{
						if (currentLevel.starsPickedGoldScore > 1)
							FlyScreen.textStarsScore.SetText("+"+currentLevel.starsPickedGoldScore+" creds");
						else
							FlyScreen.textStarsScore.SetText("+"+currentLevel.starsPickedGoldScore+" cred");
						player.LevelGoldStarsCompleted(currentLevel);
						scoreObj.goldAwardCollected = currentLevel.starsPickedGoldScore;
					}
				}
				else
				{
					FlyScreen.textStarsScore.SetText("collected");
				}
			}
			else
			{
				scoreObj.isCurrentCollectedGoldAward = false;
				FlyScreen.textStarsResult.SetText("failed");
			}
			
			FlyScreen.InitFlyScreen();
			
			// Totals this run's score before the result screen shows it.
			scoreObj.SumCurrent();

			isVictory = true;
			isLostLevel = false;
			// Gold for choosing the next level includes this run's new awards. Example: 10 owned
			// plus 3 for completion and 2 for time gives 15.
			int totalGold = (player.totalGold + 
				scoreObj.goldAwardLevelCompleted +
				scoreObj.goldAwardBeatingTime +
				scoreObj.goldAwardCollected);
			// The chosen level is saved on the player, and Main switches to it when the exit
			// countdown ends.
			nextLevel = currentLevel.ChoseNextLevel(totalGold);
			player.currentLevelIndex = nextLevel.indexNum;

			FlyScreen.textNextLevel.SetText("Next level: "+
				nextLevel.name+" "+
				nextLevel.coarseNumber.ToString("N0")); 

		} // end setVictory


		public void SetEscapeIslandVictory()
		{
			// The escape event is not a normal victory. The level keeps running with escape
			// effects while the next level is picked the same way as in SetVictory.
			isVictory = false;
			isLostLevel = false;
			isEscapeIslandVictory = true;
			int totalGold = (player.totalGold + 
				scoreObj.goldAwardLevelCompleted +
				scoreObj.goldAwardBeatingTime +
				scoreObj.goldAwardCollected);
			nextLevel = currentLevel.ChoseNextLevel(totalGold);
			player.currentLevelIndex = nextLevel.indexNum;

			// Only the next-level text is set here; the end-of-game text comes from
			// counter.DisplayEndOfGameText in Render.
			FlyScreen.textNextLevel.SetText("End of free-version game"); 
		} // SetEscapeIslandVictory

		// Entry point of Game-engine
	[STAThread]
	static void Main(string[] args) 
	{
		// Options are case-insensitive. "fullscreen" and "windowed" override the saved mode,
		// "screensize W H" sets a size, and "debug" turns on the debug keys and stats.
		if (args.Length > 0)
		{
		    int i = 0;

			foreach (string arg in args)
			{	
				if (arg.Equals("fullscreen",StringComparison.OrdinalIgnoreCase))
				{
					GameSetup.isWindowed = false;
                    GameSetup.isNoLoadWindowed = true;
				}
				if (arg.Equals("windowed",StringComparison.OrdinalIgnoreCase))
				{
					GameSetup.isWindowed = true;
                    GameSetup.isNoLoadWindowed = true;
				}
				if (arg.Equals("screensize",StringComparison.OrdinalIgnoreCase))
				{
					// The two arguments after "screensize" are width and height, each raised to at
					// least 200. Example: "screensize 150 600" gives 200x600, which also becomes
					// the window size.
					GameSetup.fullScreenX = int.Parse(args[i+1]);
					GameSetup.fullScreenY = int.Parse(args[i+2]);
					if (GameSetup.fullScreenX < 200) GameSetup.fullScreenX = 200;
					if (GameSetup.fullScreenY < 200) GameSetup.fullScreenY = 200;
					GameSetup.isNoLoadScreenSize = true;
					GameSetup.windowSizeX = GameSetup.fullScreenX;
					GameSetup.windowSizeY = GameSetup.fullScreenY;
				}
				if (arg.Equals("debug",StringComparison.OrdinalIgnoreCase))
				{
					GameSetup.DEBUG = true;
				}
				
				// i tracks the position of arg in args, so the size values can be read after it.
				i++;
			}
		}
		
		// the reason why we need to use a Using-statement here is to inforce
		// garbage collection of all used .NET components... must be done to 
		// release graphics card. failing to do so keeps the card from reset
		// and resizing

		
		using (GameEngine myEngine = new GameEngine())
		{
			// Caps are checked before anything is shown, so the warnings appear first.
			myEngine.CheckGraphics();
			Application.DoEvents();
		
			// form is hidden-> make sure that this call is placed BEFORE initgraphics

			myEngine.StartUpScreen();
			// StartUpScreen must come before InitGraphics, because the form has to be shown when
			// the device is created on it.
			Application.DoEvents();

			// try to handle possible Errors and exceptions:
			
			// fullscreenmode or else just a form?
			bool isOk = false;
			// Any exception from InitGraphics is shown and treated as failure. A false result then
			// ends the program.
			try
			{
				isOk = myEngine.InitGraphics();
			}
			catch(Exception e)
			{
				MessageBox.Show("Error on InitGraphics:"+e.Message+"\n"+
					"Source: "+e.Source+"\n"+"Stack: "+e.StackTrace);
				myEngine.isDieNow = true;
			}

			if (!isOk) 
			{
				MessageBox.Show("Unable to initialise graphics. Quiting application.");
				return;
			}

			// Initialise our Engines graphics mode stuff

			Application.DoEvents();


			try
			{
				// Later init failures only set isDieNow. The while loop below then never starts,
				// and cleanup still runs.
				myEngine.InitFirstStart();
			}
			catch(Exception e)
			{
				MessageBox.Show("Error on InitFirstStart:"+e.Message+"\n"+
					"Source: "+e.Source+"\n"+"Stack: "+e.StackTrace);
				myEngine.isDieNow = true;
			}

			Application.DoEvents();

	
			try
			{
				myEngine.CreateGraphicsDevice();
			}
			catch(Exception e)
			{
				MessageBox.Show("Error on CreateGraphicsDevice:"+e.Message+"\n"+
					"Source: "+e.Source+"\n"+"Stack: "+e.StackTrace);
				myEngine.isDieNow = true;
			}

			Application.DoEvents();


			// Outer loop: one pass per menu or level. It ends on exit, form close or a fatal
			// error.
			while (!GameMenu.isExit & myEngine.Created & !myEngine.isDieNow) // main loop
			{
                // A collection between passes frees the previous pass's objects before new ones
                // are built.
                GC.Collect();
				// Cleared here so the flag set by the last pass does not end the next one at once.
				myEngine.isChangeRenderLoop = false; // clear this eventhandler flag...

				// if in menu mode, init menu mode
				if (myEngine.isMenuMode)
				{
					try
					{
						// Menu passes catch init errors; level init runs without a handler here.
						myEngine.InitMenuStart();
					}
					catch(Exception e)
					{
						MessageBox.Show("Error on InitMenuStart:"+e.Message+"\n"+
							"Source: "+e.Source+"\n"+"Stack: "+e.StackTrace);
						myEngine.isDieNow = true;
					}
				} // end if menu->init menu
				else  // if in level-play, init level play
				{
					myEngine.InitLevelStart();
					
				}

				Application.DoEvents();

				// Counts passes this session and starts the frame timer and a one-second fade-in
				// for each pass.
				GameSetup.timesPlayedThisSession++;
				myEngine.counter.StartCounter();

				myEngine.blanker.StartUnblanking(myEngine.counter,1);
				
				while(myEngine.Created) 
				{		
					
                    // update and render world
					myEngine.UpdateWorld();

					// Mode changes leave the inner loop before device checks and drawing, so the
					// old scene is not drawn again.
					if (myEngine.isChangeRenderLoop | myEngine.isDieNow)
					{
						break; 
					}					
					
					// have device been lost
					myEngine.CheckDevFormState();

					// Device checks can end the game before Render runs.
					if (myEngine.isDieNow)
					{
						break; // fatal error, break out
					}
					
					try
					{
						// Any exception while drawing is fatal.
						myEngine.Render();
					}
					catch(Exception e)
					{
						MessageBox.Show("Error on Render:"+e.Message+"\n"+
							"Source: "+e.Source+"\n"+"Stack: "+e.StackTrace);
						myEngine.isDieNow = true;
					}

					if (myEngine.isDieNow) 
					{
						break; // fatal error, break out
					}

                    // Window messages are pumped once per frame. This is where resize, paint and
                    // close events arrive.
                    Application.DoEvents();
				}

				// A closed form or fatal error ends both loops. After that, OnDestroyDevice
				// releases music, effects, textures, buffers, fonts and input.
				if (!myEngine.Created | myEngine.isDieNow) break;
				GC.Collect();
			} // end main loop
			// release resources

			myEngine.OnDestroyDevice(myEngine.device, null);
		
		} // end using, so .NET dispose it...

	} //end main

	} // end of Class GameEngine

} //end of namespace
