/*
 * Runs the game's menu screens as one static state machine. A Setup method picks a MenuType and
 * sizes the per-entry arrays through StandardSetupMenu. It then maps each entry slot to a shared
 * ButtonImg index in entriesInd, along with block flags and an overlay texture number. RenderMenu
 * lays the buttons out and stores their pixel rectangles, which UpdateMenu and
 * PositionMouseAtEntry read on later frames. UpdateMenu also moves the background camera, turns
 * latched key, mouse and joystick presses into one selection, and dispatches it to the next Setup
 * method or to result flags such as isExit. InitMenu must run first, because the setup, render and
 * update methods index the arrays it builds.
 */
using System;
using System.Drawing;
using System.Windows.Forms;
using Microsoft.DirectX;
using Microsoft.DirectX.Direct3D;
using Microsoft.DirectX.AudioVideoPlayback;

namespace RollinCoaster
{
	public static class GameMenu
	{
		// ====================Static variables=======================
		public static float timeUntilDelete;
		/// <summary>
		/// timeUntilDelete is the number of seconds left before the hovered player file is deleted
		/// while LeftShift+Delete stays held. isDeleteingFile marks that this countdown is running.
		/// </summary>
		public static bool isDeleteingFile;
		/// <summary>
		/// This colour is used only for the resolution line drawn under the video setup buttons.
		/// </summary>
		static public System.Drawing.Color colvStd=TextObject.stdCol; 

		/// <summary>
		/// Keeps the completed flag given to SetupAfterLevelInGameMenu, so that leaving the ball
		/// menu can rebuild the after-level menu with Continue blocked or unblocked in the same
		/// way.
		/// </summary>
		public static bool isLevelCompletedTempArg;

		/// <summary>
		/// This is the horizontal start of the button column, as a fraction of the window width.
		/// RenderMenu overwrites it every frame, either from the first entry's button centre or
		/// with leftBorder.
		/// </summary>
		public static float middleLeftBorder=0.5f;
		public static float leftBorder=0.02f;
		/// <summary>
		/// Layout values in this class are fractions of the window, where 0 is the top or left edge
		/// and 1 is the bottom or right edge. RenderMenu multiplies them by GameSetup.windowSizeX/Y
		/// to get the pixel hit boxes.
		/// </summary>
		public static float upperButtonsBorder=0.2f;
		public static float upperBorder=0.0f;

		public static MenuType currentMenu=MenuType.Start;

		public static bool isNameAlreadyExists=false;
		/// <summary>
		/// A player file loaded only to fill the hover tooltip in the player select menu. It is
		/// kept apart from the active player and is reloaded when the hovered entry changes.
		/// </summary>
		static PlayerData tmpPlayer=null;
		
		/// <summary>
		/// Each of these flags latches a held key, stick direction or button, so one physical press
		/// moves the focus or selects only once. Each flag is cleared when its input is released.
		/// </summary>
		public static bool isUpPressed=false;
		public static bool isDownPressed=false;
		public static bool isUpStick=false;
		public static bool isDownStick=false;
		public static bool isReturnPressed=false;
		public static bool isButton0Pressed=false;
		public static bool isStickOkPressed=false;

		/// <summary>
		/// Name entry uses a two-step latch. Choosing "New player" sets isEnterNamePressed,
		/// releasing Return turns it into isEnterNameWasPressed, and only then are typed keys
		/// captured. The other two flags stop a held letter or delete key from repeating.
		/// </summary>
		public static bool isEnterNamePressed=false;
		public static bool isEnterNameWasPressed=false;
		public static bool isEnterNameKeyWasPressed=false;
		public static bool isEnterDelKeyPressed=false;

		/// <summary>
		/// The number of .plr files listed, capped at 50. Entry number nPlayerFiles is the New
		/// player slot that follows them.
		/// </summary>
		public static int nPlayerFiles=0;	
		public static string[] playerFileNames;

		// Display information
		public static bool isMouseOverEntry=false;
		/// <summary>
		/// These lists are filled by Level.GetAllCoarses and indexed by the coarse-select entry
		/// number to build the hover tooltip. currentCoarse is the coarse whose levels
		/// SetupLevelSelectMenu lists.
		/// </summary>
		public static int[] coarseGoldNeededList;
		public static bool[] isCoarseIsAvailable;
		public static string currentCoarse;
		public static string[] coarseNames=null;

		// ---------------------Texts----------------------------
		public static float explTextYpos=0.0f;
		public static TextObject menuTitle=null;
		public static TextObject textTotalGold=null;
		public static TextObject[] explText=null;
		public static int explTextNum=0;
		/// <summary>
		/// txt is a shared pool of 30 text lines, reused for tooltips, ball statistics and the main
		/// menu hint in slot 29. txtArg[i] is the scale of line i, which is multiplied by
		/// ButtonImg.largeSize when tooltips are drawn.
		/// </summary>
		public static TextObject[] txt=null;
		public static float[] txtArg=null;

		// ---------------------Menu buttons----------------------------
		public static string[] buttonFilenames;
		public static string[] buttonNormalmaps;
		/// <summary>
		/// These are all the button images the menus can show, built once in InitMenu. The first
		/// block has one button per texture name, then come 23 controller binding boxes, then 50
		/// player-name slots. Menus reach them only through entriesInd.
		/// </summary>
		public static ButtonImg[] buttons=null;
		/// <summary>
		/// controllerSlab is the backdrop drawn behind the binding boxes in the controller menu.
		/// restartBanner is shown in the video menu when the chosen display settings need a
		/// restart.
		/// </summary>
		public static ButtonImg controllerSlab=null;
		public static ButtonImg restartBanner=null;

		// ---------------------Menu entries----------------------------
		public static bool isExit=false;
		/// <summary>
		/// Set when a level is started or the in-game menu returns to the main menu. While it is
		/// true, RenderMenu fades the buttons, and UpdateMenu fades the music and waits for the
		/// blanker before reporting the menu as closed.
		/// </summary>
		public static bool isLeavingMenu=false; 
		
		public static string title;
		/// <summary>
		/// Only the length of entries is read, as the entry count of the current menu; its strings
		/// stay null. entriesInd holds the button index, and isBlocked and addedTexIndex run
		/// parallel to it, all with that same length.
		/// </summary>
		public static string[] entries=null;
		public static int[] entriesInd=null;
		public static bool[] isBlocked=null;
		public static int[] addedTexIndex=null;	// Index for adding texture (string texNumber.png) to button-texture
		/// <summary>
		/// currentEntry is the focused slot, moved by arrow keys, stick or mouse hover.
		/// StandardSetupMenu sets oldEntry to -1, so right after a menu is built it differs from
		/// every valid entry.
		/// </summary>
		public static int currentEntry=0;
		public static int oldEntry;
		
		/// <summary>
		/// These flags choose which hover tooltip UpdateMenu fills and RenderMenu draws.
		/// numTextStringsToDisplay is how many txt lines that tooltip currently uses.
		/// </summary>
		public static bool isDisplayLevelInfo=false;
		public static bool isDisplayCoarseInfo=false;
		public static int numTextStringsToDisplay=0;
		public static bool isDisplayBallInfo=false;
		/// <summary>
		/// cameraTime counts seconds spent in the menus that are not in-game, and it drives the
		/// orbiting background camera. StartMenu sets cameraLookAt to the middle of the world's X
		/// and Z extent.
		/// </summary>
		public static float cameraTime=0.0f;
		public static Vector3 cameraLookAt;

		/// <summary>
		/// These flags record the results of the in-game and after-level menus. Within this class
		/// only isInGameMenu and isAfterLevelMenu are read back, to skip camera movement and to
		/// choose where Back and ball selection return.
		/// </summary>
		public static bool isInGameMenu=false;
		public static bool isInGameQuitLevel=false;
		public static bool isInGameContinueLevel=false;
		public static bool isAfterLevelMenu=false;
		public static bool isAfterLevelGoMenu=false;
		public static bool isAfterLevelRestartLvl=false;
		public static Level oldCurrentLevel=null;

		/// <summary>
		/// Each entry's rectangle in client-area pixels, as last drawn by RenderMenu. UpdateMenu
		/// hit-tests the mouse against it, and PositionMouseAtEntry aims the cursor at its centre.
		/// Fresh arrays are all zero, so no entry can be hovered until the menu has been rendered
		/// once.
		/// </summary>
		public static int[] xpos;
		public static int[] ypos;
		public static int[] dx;
		public static int[] dy;

		/// <summary>
		/// colv is a scratch value reused in InitMenu to turn the fixed menu colours into
		/// System.Drawing colours through their packed ARGB value.
		/// </summary>
		public static ColorValue colv;
		public static System.Drawing.Color colorNormal;
		public static System.Drawing.Color colorChoosen;
		public static System.Drawing.Color colorBlanking;
		public static System.Drawing.Color colorBack;
		public static System.Drawing.Color colorLocked;
		/// <summary>
		/// Fade progress from 0 to 1 while leaving the menu. RenderMenu uses it to lower the alpha
		/// of the button colours.
		/// </summary>
		public static float timeBlanking=0.0f;

		/// <summary>
		/// Binding capture uses the same two-step latch for each device. Selecting a binding entry
		/// sets the Pressed flag, releasing that device's select input turns it into WasPressed,
		/// and only WasPressed listens for the new binding.
		/// </summary>
		public static bool isKeyboardSetupPressed=false;
		public static bool isKeyboardSetupWasPressed=false;
		public static bool isMouseSetupPressed=false;
		public static bool isMouseSetupWasPressed=false;
		public static bool isJoystickSetupPressed=false;
		public static bool isJoystickSetupWasPressed=false;

		// ball preview
		public static PlayerBall sampleBall=null;
		/// <summary>
		/// cameraBall is a separate camera used only to draw the preview ball. The orbiting menu
		/// camera therefore does not change how the preview looks.
		/// </summary>
		public static Camera cameraBall;

		// ============== menu numbers ===============
		public static Texture[] numbers=null;
		/// <summary>
		/// addedTexIndex picks one of these overlay textures. Index 0 is empty, 1 to 9 are the
		/// digits, 10 is the zero, 11 is "on" and 12 is "off".
		/// </summary>
		public static Texture[] numbersNM=null;
		/// <summary>
		/// The levels of currentCoarse, in level-select entry order. An entry number below this
		/// length maps directly to availableLevels[i].
		/// </summary>
		public static Level[] availableLevels=null;

		// ============== minoptions =================
		public static int adapterDisplayModeIndex;

		// =================Static methods========================

		// =====================================================================
		public static void InitMenu(Device dev,MouseKeyboardHandler mouse,JoystickHandler joystick)
		{
			// Every text object and button is created here once. Later menus only change their
			// text, size and colour, so the setup, render and update methods fail on null arrays
			// if this has not run.
			menuTitle=TextObject.CreateTextObject(dev,30);
			textTotalGold=TextObject.CreateTextObject(dev,20);

			explText=new TextObject[10];
			for(int i=0;i<explText.Length;i++)
				explText[i]=TextObject.CreateTextObject(dev,100);
			
			txt=new TextObject[30];
			for(int i=0;i<txt.Length;i++)
				txt[i]=TextObject.CreateTextObject(dev,40);
			txtArg=new float[30];
			
			// Each menu colour is built as a ColorValue and converted through ToArgb.
			// colorBlanking copies the fog colour from GameSetup.
			colv=new ColorValue(255,255,255);
			colorNormal=System.Drawing.Color.FromArgb(colv.ToArgb());
			colv=new ColorValue(125,230,200,255);
			colorChoosen=System.Drawing.Color.FromArgb(colv.ToArgb());
			colv=GameSetup.fogColor;
			colorBlanking=System.Drawing.Color.FromArgb(colv.ToArgb());
			colv=new ColorValue(10,40,30,255);
			colorBack=System.Drawing.Color.FromArgb(colv.ToArgb());
			colv=new ColorValue(30,70,50,200);
			colorLocked=System.Drawing.Color.FromArgb(colv.ToArgb());

			// Ball preview
			sampleBall=new PlayerBall();
			// The preview ball gets its geometry and effect now and is placed at a fixed spot
			// (1.5, 0.7, 4) that cameraBall views. Its texture is loaded later in UpdateMenu, once
			// a ball type is hovered.
			sampleBall.LoadGraphicsData();
			sampleBall.CreateVertexBuffer(dev);
			sampleBall.CreateEffect(dev);
			sampleBall.FillPNTVertexBufferFromData();
			sampleBall.isVisible=true;
			sampleBall.move.position=new Vector3(1.5f,(float) 0.7,4);
			cameraBall=new Camera();

			float buttonsize;
			// The three name arrays run in parallel: index i gives button i its label, texture and
			// normal map. The Setup methods hard-code these indices; for example, 7 is Back on
			// every submenu and 3, 4, 5, 1, 2 make up the main menu. Empty labels belong to
			// image-only buttons such as balls and level tiles. Keep all three arrays the same
			// length and order, and add new buttons at the end so existing indices stay valid.
			string[] txtNames=	{	"Play","Options","Exit game","Start",
									"Select ball","Select course","Randomized level","Back",
									"",
									"","","","",
									"Continue","Restart","Return to level","Return to menu","Exit game","Next level","Previous level",
									"","","","","","","",
									"Controller setup","",
									"Keyboard","Mouse","Joystick","Force-feedback","Save setup","Default setup",
									"Video setup","Audio setup","Music","Fullscreen","Resolution +","Resolution -","Save and exit","Ignore changes",
									"Game Setup","Show help","Show lvl info",
									"Sensitivity","Graphics Quality","","Laguna","",
									"Music volume","SFX volume","",
									"Visit website",
									"Realistic spin"};
			string[] texNames=	{	"button03.png","button03.png","button03.png",
									"button03.png","button03.png","button03.png","button03.png","button03.png",
									"not.png",
									"ball1.png","ball2.png","ball4.png","ball6.png",
									"button03.png","button03.png","button03.png","button03.png","button03.png","button03.png","button03.png",
									"lvlbeginning.png","lvllaguna.png","lvlhighlands.png","lvlhighlands.png","lvlcrater.png",
									"abspeedup.png","score.png",
									"button03.png","setupchoose.png",
									"button03.png","button03.png","button03.png","button03.png","button03.png","button03.png",
									"button03.png","button03.png","button03.png","button03.png","button03.png","button03.png","button03.png","button03.png",
									"button03.png","button03.png","button03.png","button03.png","button03.png",
									"lvlrace.png","lvllagunaSmall.png","lvlcraterSmall.png",
									"button03.png","button03.png",
									"lvlhighlandssmall.png",
									"button03.png","button03.png"};
			string[] texNMNames={	"button03NM.png","button03NM.png","button03NM.png",
									"button03NM.png","button03NM.png","button03NM.png","button03NM.png","button03NM.png",
									"notnormalmap.png",
									"ball1normalmap.png","ball2normalmap.png","ball4normalmap.png","ball6normalmap.png",
									"button03NM.png","button03NM.png","button03NM.png","button03NM.png","button03NM.png","button03NM.png","button03NM.png",
									"lvlbeginningNM.png","lvllagunaNM.png","lvlhighlandsNM.png","lvlhighlandsNM.png","lvlcraterNM.png",
									"abspeedupNM.png","scoreNM.png",
									"button03NM.png","setupchooseNM.png",
									"button03NM.png","button03NM.png","button03NM.png","button03NM.png","button03NM.png","button03NM.png",
									"button03NM.png","button03NM.png","button03NM.png","button03NM.png","button03NM.png","button03NM.png","button03NM.png","button03NM.png",
									"button03NM.png","button03NM.png","button03NM.png","button03NM.png","button03NM.png",
									"lvlraceNM.png","lvllagunaSmallNM.png","lvlcraterSmallNM.png",
									"button03NM.png","button03NM.png",
									"lvlhighlandssmallNM.png",
									"button03NM.png","button03NM.png"};

			buttonFilenames=texNames;
			buttonNormalmaps=texNMNames;
			// Three blocks: 56 named buttons, then 23 binding boxes, then 50 player slots, so 129
			// buttons in all. The later blocks start at offsets computed from
			// buttonFilenames.Length, so they follow any change to the name arrays.
			buttons=new ButtonImg[buttonFilenames.Length + 23+50];//50-new players
			for(int i=0;i<buttonFilenames.Length;i++)
			{
				// Button 28 is the setup-box template whose height SetupControllerMenu later
				// adjusts. Buttons 21, 22, 24 and 48 are image tiles drawn at a fixed 0.26.
				buttonsize=ButtonImg.largeSize;
				if(i==28) buttonsize=ButtonImg.setupBoxSize;
				if(i==21 | i==22 | i==24 | i==48) buttonsize=0.26f;
				buttons[i]=new ButtonImg(buttonsize,"menu/"+buttonFilenames[i],"menu/"+buttonNormalmaps[i],20);
				buttons[i].CreateButton(dev,txtNames[i]);
				buttons[i].textObject.color=new ColorValue(255,255,255);
			}
			// The 23 binding boxes come next. The box at offset k shows binding number k+1 from
			// DisplayControllerString, which matches controller-menu entries 1 to 23.
			for(int i=buttonFilenames.Length;i<buttonFilenames.Length+23;i++)
			{
				buttonsize=ButtonImg.setupBoxSize;
				buttons[i]=new ButtonImg(buttonsize,"menu/setupchoose.png","menu/setupchooseNM.png",20);
				buttons[i].CreateButton(dev,DisplayControllerString(i-buttonFilenames.Length+1,mouse,joystick));
				buttons[i].textObject.color=new ColorValue(255,255,255);
			}
			// All 50 player slots start as "New player". SetupPlayerSelectMenu relabels them with
			// file names whenever the player list is rebuilt.
			for(int i=buttonFilenames.Length+23;i<buttonFilenames.Length+23+50;i++)
			{
				buttonsize=ButtonImg.largeSize;
				buttons[i]=new ButtonImg(buttonsize,"menu/button03.png","menu/button03NM.png",20);
				buttons[i].CreateButton(dev,"New player");
				buttons[i].textObject.color=new ColorValue(255,255,255);
			}

			// These are the 13 overlay textures that addedTexIndex selects. The on and off
			// overlays share one normal map.
			string[] tmpNumNames={	"empty.png","1.png","2.png","3.png","4.png","5.png","6.png","7.png","8.png","9.png","0.png"
									,"on.png","off.png"};
			string[] tmpNumNamesNM={"empty.png","1NM.png","2NM.png","3NM.png","4NM.png","5NM.png","6NM.png","7NM.png","8NM.png","9NM.png","0NM.png"
									,"onoffNM.png","onoffNM.png"};
			numbers=new Texture[tmpNumNames.Length];
			numbersNM=new Texture[tmpNumNamesNM.Length];
			for(int i=0;i<numbers.Length;i++)
			{
				numbers[i]=CommonTasks.LoadTexture(dev,"menu/"+tmpNumNames[i]);
				numbersNM[i]=CommonTasks.LoadTexture(dev,"menu/"+tmpNumNamesNM[i]);
			}

			// The slab and the banner are created without a label and are drawn directly by
			// RenderMenu, not through entriesInd.
			controllerSlab=new ButtonImg(0.5f,"menu/slabcontrollersetup.png","menu/slabcontrollersetupNM.png",20);
			controllerSlab.CreateButton(dev);
			restartBanner=new ButtonImg(0.15f,"menu/restartgame.png","menu/restartgameNM.png",20);
			restartBanner.CreateButton(dev);
		}
		// =====================================================================
		public static void StartMenu(PlayerData player,Level[] levels)
		{
			// Clears any pending fade and restarts the camera orbit. The first visit in a session,
			// when timesPlayedThisSession is 0, opens player select. Later visits go straight to
			// the main menu for the given player.
			isLeavingMenu=false;
			cameraTime=0;
			cameraLookAt=new Vector3(GameSetup.worldXSize/2,0,GameSetup.worldZSize/2);

			if(GameSetup.timesPlayedThisSession==0) SetupPlayerSelectMenu();
			else SetupMainMenu(player,levels);
		}		
		// =====================================================================
		public static void StandardSetupMenu(int numEntries,MenuType menuType)
		{
			// Every Setup method calls this first. It replaces all per-entry arrays with fresh
			// ones of numEntries, so until the caller fills them, entriesInd is 0 (button 0),
			// isBlocked is false and addedTexIndex is 0 (the empty overlay). It also resets focus,
			// the tooltip modes and the explanation lines.
			currentMenu=menuType;
			entries=new string[numEntries];
			entriesInd=new int[numEntries];
			isBlocked=new bool[numEntries];
			addedTexIndex=new int[numEntries];
			currentEntry=0;
			oldEntry=-1;
			xpos=new int[entriesInd.Length];
			ypos=new int[entriesInd.Length];
			dx=new int[entriesInd.Length];
			dy=new int[entriesInd.Length];
			isDisplayLevelInfo=false;
			isDisplayBallInfo=false;
			isDisplayCoarseInfo=false;

			for(int i=0;i<explText.Length;i++) explText[i].SetText("");
			explTextNum=0;
			explTextYpos=upperBorder+menuTitle.sizeY+0.15f;

			// One size factor per entry, reset to 1. ButtonImg reads these from its own static, so
			// their length must match the new entry count.
			ButtonImg.sizeAdjust=new float[numEntries];
			for(int i=0;i<numEntries;i++)
			{
				ButtonImg.sizeAdjust[i]=1.0f;
			}
		}
		// =====================================================================
		public static void SetupBallMenu(PlayerBall ball,PlayerData player)
		{
			// A ball is listed when it is not hidden or when the player can already afford it, so
			// a hidden ball shows up once totalGold reaches its price. For example, a hidden ball
			// costing 100 with 50 creds is left out, while a visible ball costing 100 is listed
			// but blocked.
			int numBalls=0;
			for(int i=0;i<PlayerBall.ballTypes.Length;i++)
			{
				if(!PlayerBall.isHidden[i] | (PlayerBall.goldNeeded[i] <= player.totalGold))
					numBalls++;
			}

			StandardSetupMenu(numBalls,MenuType.BallSelect);
			menuTitle.SetText("Select ball");
			explText[0].SetText("Each ball has different properties");
			explText[1].SetText("to help you on different levels.");
			explText[2].SetText("Note: you start with only the standard ball.");
			explText[3].SetText("As you complete levels and earn creds,");
			explText[4].SetText("more balls will be unlocked for play.");
			explTextNum=5;

			int j=0;
			for(int i=0;i<PlayerBall.ballTypes.Length;i++)
			{
				if(!PlayerBall.isHidden[i] | PlayerBall.goldNeeded[i] <= player.totalGold)
				{
					if(PlayerBall.goldNeeded[i] <= player.totalGold)
					{
						isBlocked[j]=false;
						// Ball i shows button 9+i, one of the ball image buttons 9 to 12.
						// Affordability alone decides whether the entry is blocked.
						entriesInd[j]=9+i;
					}
					else
					{
						isBlocked[j]=true;
						entriesInd[j]=9+i;
					}
					j++;
				}
			}
			
			AdjustSize();

			// Turns on the preview ball and the statistics lines that UpdateMenu fills and
			// RenderMenu draws.
			isDisplayBallInfo=true;
		}
		// =====================================================================
		public static void SetupInGameMenu()
		{
			StandardSetupMenu(4,MenuType.InGame);

			isInGameMenu=true;
			menuTitle.SetText("Level in progress");
			explText[0].SetText("The game is now paused. Select 'Return to level' to resume play.");
			explText[1].SetText("Selecting 'Return to menu' will abort the current level.");
			explText[2].SetText("'Quit game' will abort the current level and exit game.");
			explTextNum=3;

			// The entries are Return to level (15), Options (1), Return to menu (16) and Exit game
			// (17). UpdateMenu's InGame branch uses the same order.
			entriesInd[0]=15;
			entriesInd[1]=1;
			entriesInd[2]=16;
			entriesInd[3]=17;

			AdjustSize();
		}
		// =====================================================================
		public static void SetupAfterLevelInGameMenu(bool isLevelCompleted)
		{
			// Stored so that the BallSelect branch of UpdateMenu can call this method again with
			// the same value after a ball is chosen.
			isLevelCompletedTempArg=isLevelCompleted;
			StandardSetupMenu(4,MenuType.AfterLevelInGame);

			isAfterLevelMenu=true;
			isAfterLevelGoMenu=false;
			isAfterLevelRestartLvl=false;
			isInGameMenu=true;//For compability-reasons
			menuTitle.SetText("");
			explText[0].SetText("'Continue' to start next level if available.");
			explText[1].SetText("'Restart' to play current level again.");
			explText[2].SetText("'Select ball' to change ball type.");
			explText[3].SetText("'Return to menu' to go to main menu.");
			explTextNum=4;

			entriesInd[0]=13;
			// Continue is blocked unless the level was completed. After a failed run, only
			// restart, change ball or return to menu can be selected.
			if(!isLevelCompleted) isBlocked[0]=true;
			entriesInd[1]=14;
			entriesInd[2]=4;//select ball
			entriesInd[3]=16;

			AdjustSize();
		}
		// =====================================================================
		public static void SetupPlayerSelectMenu()
		{
			isNameAlreadyExists=false;
			timeUntilDelete=4;
			isDeleteingFile=false;

			// Initiate playerSelect
			System.IO.DirectoryInfo dirInfo=new System.IO.DirectoryInfo(GameSetup.executablePath+"/"+GameSetup.playerPath);
			System.IO.FileInfo[] info=null;
			// Only IOException is caught. In that case info stays null, no files are listed, and
			// the menu holds just the New player entry.
			try
			{
				info=dirInfo.GetFiles("*.plr");
			}
			catch(System.IO.IOException)
			{
				MessageBox.Show("Unable to search for player-files");
			}
			// The count is capped at 50, matching the 50 player-name buttons reserved in InitMenu.
			nPlayerFiles=(info==null) ? 0 : Math.Min(50,info.Length);

			StandardSetupMenu(nPlayerFiles+1,MenuType.PlayerSelect);
			menuTitle.SetText("Select player");
			explText[0].SetText("Select New Player to create a new profile");
			explText[1].SetText("To delete a player press LEFTSHIFT+DELETE key while player is selected.");
			explTextNum=2;

			// For example, with 3 files, entries 0 to 2 use the player buttons at offsets 0 to 2,
			// and entry 3 (New player) uses the next one. Each label is the file name with ".plr"
			// removed.
			playerFileNames=new string[nPlayerFiles];
			for(int i=0;i<nPlayerFiles;i++)
			{
				playerFileNames[i]=info[i].Name;
				string fileLabel=playerFileNames[i].Replace(".plr","");	
				
				entriesInd[i]=buttonFilenames.Length + 23+i;
				buttons[entriesInd[i]].textObject.SetText(fileLabel);
			}
			entriesInd[nPlayerFiles]=buttonFilenames.Length + 23+nPlayerFiles;
			buttons[entriesInd[nPlayerFiles]].textObject.SetText("New player");
		}
		// =====================================================================
		public static void SetupSetupMenu()
		{
			StandardSetupMenu(5,MenuType.Setup);
			title="Setup";
			menuTitle.SetText("Setup");
			explText[0].SetText("Select 'Controller setup' to configure keyboard, mouse or joystick.");
			explText[1].SetText("Select 'Audio setup' to turn music on or off.");
			explText[2].SetText("Select 'Video setup' to change screen resolution.");
			explText[3].SetText("Select 'Game setup' to change aspects of the game.");
			explTextNum=4;

			// Entry order: controller (27), audio (36), video (35), game (43), Back (7).
			// UpdateMenu's Setup branch handles entries 0 to 4 in this order.
			entriesInd[0]=27;
			entriesInd[1]=36;
			entriesInd[2]=35;
			entriesInd[3]=43;
			entriesInd[4]=7;
			AdjustSize();
		}
		// =====================================================================
		public static void SetupMadeChanges()
		{
			StandardSetupMenu(2,MenuType.MadeChanges);
			menuTitle.SetText("You have made changes");
			explText[0].SetText("Changes to resolution need to be saved");
			explText[1].SetText("and the game need to be restarted.");
			explText[2].SetText("");
			explText[3].SetText("Do you want to quit game?");
			explTextNum=4;

			// Entry 0 (button 41) saves the setup and exits; entry 1 (button 42) returns to the
			// setup menu.
			entriesInd[0]=41;
			entriesInd[1]=42;
		}
		// =====================================================================
		public static void SetupVideoMenu()
		{
			StandardSetupMenu(6,MenuType.VideoSetup);
			menuTitle.SetText("Video setup");
			explText[0].SetText("Change the screen resolution (width x height @ refreshrate)");
			explText[1].SetText("to increase or decrease performance.");
			explText[2].SetText("Lower 'Quality' to increase speed and performance.");
			explText[3].SetText("NOTE: You need to RESTART the game for changes to take effect!");
			explText[4].SetText("Please also note that if you fail to start the game after a change");
			explText[5].SetText("you can use the 'Rolling Coaster - windowed' start option");
			explText[6].SetText("to safely restart the game.");
			explTextNum=7;

			// The wanted width, height and refresh rate are passed by ref, so
			// CheckFullScreenResolution may change them before the menu shows them.
			DisplayModeManager.CheckFullScreenResolution(ref GameSetup.fullScreenXWanted,ref GameSetup.fullScreenYWanted,ref GameSetup.fullScreenRefreshRateWanted);

			entriesInd[0]=38;
			// Overlay 11 or 12 shows the fullscreen wish as on or off.
			if(GameSetup.isWantFullscreen) addedTexIndex[0]=11;
			else addedTexIndex[0]=12;
			
			entriesInd[1]=39;
			// Both halves of this test require isWantFullscreen, so the resolution buttons can be
			// used exactly when fullscreen is wanted, whether the game now runs windowed or not.
			if((GameSetup.isWantFullscreen & GameSetup.isWindowed) | (!GameSetup.isWindowed & GameSetup.isWantFullscreen)) isBlocked[1]=false;
			else isBlocked[1]=true;

			entriesInd[2]=40;
			if((GameSetup.isWantFullscreen & GameSetup.isWindowed) | (!GameSetup.isWindowed & GameSetup.isWantFullscreen)) isBlocked[2]=false;
			else isBlocked[2]=true;

			entriesInd[3]=47;
			// The Graphics Quality button is relabelled with the current grade each time the menu
			// is built, which is how a changed grade shows up.
			buttons[entriesInd[3]].textObject.SetText("Quality: "+GameSetup.computerPerformance.ToString());

			// Entry 4 shows button 34; selecting it copies the active display settings back into
			// the wanted ones. Entry 5 shows button 7 and leads either to the restart prompt or
			// back to setup.
			entriesInd[4]=34;
			entriesInd[5]=7;
		}
		// =====================================================================
		public static void SetupAudioMenu()
		{
			StandardSetupMenu(4,MenuType.AudioSetup);
			menuTitle.SetText("Audio setup");
			explText[0].SetText("Turn music/sound effects on or off");
			explTextNum=1;

			// The music toggle shows overlay 11 or 12. The two volume buttons are relabelled with
			// the current values on every rebuild.
			entriesInd[0]=37;
			entriesInd[1]=51;
			buttons[entriesInd[1]].textObject.SetText("Music vol: "+GameSetup.volumeMusic);
			entriesInd[2]=52;
			buttons[entriesInd[2]].textObject.SetText("SFX vol: "+GameSetup.volumeSFX);

			if(GameSetup.isMusic) addedTexIndex[0]=11;
			else addedTexIndex[0]=12;
			
			entriesInd[3]=7;
		}
		// =====================================================================
		public static void SetupGameMenu()
		{
			StandardSetupMenu(3,MenuType.GameSetup);
			menuTitle.SetText("Game setup");
			explText[0].SetText("'help on/off' toggles information during level play");
			explText[1].SetText("'realistic spin on/off' toggles realistic physics model - off is strongly recommended");
			explTextNum=2;


			// Each toggle shows the current setting as the on (11) or off (12) overlay. The menu
			// is rebuilt after every toggle so the overlay stays current.
			entriesInd[0]=44;
			if(GameSetup.isShowHelpTexts) addedTexIndex[0]=11;
			else addedTexIndex[0]=12;

			entriesInd[1]=55;
			if(GameSetup.isUseRealisticPhysics) addedTexIndex[1]=11;
			else addedTexIndex[1]=12;
			entriesInd[2]=7;
		}
		// =====================================================================
		public static void SetupControllerMenu(MouseKeyboardHandler mouse,JoystickHandler joystick)
		{
			// The 30 entries are: 0 Back; 1 to 9 keyboard bindings; 10 to 16 mouse bindings; 17 to
			// 23 joystick bindings; 24 to 27 the keyboard, mouse, joystick and force-feedback
			// toggles; 28 default setup; 29 mouse sensitivity.
			StandardSetupMenu(30,MenuType.ControllerSetup);
			title="controller setup";
			menuTitle.SetText("Joystick setup");

			entriesInd[0]=7;
			// Entry i shows binding box i-1. Bindings of a disabled device are blocked, and each
			// label is refreshed here, which is how a newly captured binding becomes visible.
			for(int i=1;i<24;i++)
			{
				entriesInd[i]=buttonFilenames.Length + i-1;
				if(!GameSetup.isUseKeyboard & (i>=1 & i<=9)) isBlocked[i]=true;
				if(!GameSetup.isUseMouse & (i>=10 & i<=16)) isBlocked[i]=true;
				if(!GameSetup.isUseJoystick & (i>=17 & i<=23)) isBlocked[i]=true;
				string displayString=DisplayControllerString(i,mouse,joystick);
				buttons[entriesInd[i]].textObject.SetText(displayString);
			}

			entriesInd[24]=29;
			if(GameSetup.isUseKeyboard) addedTexIndex[24]=11;
			else addedTexIndex[24]=12;
			entriesInd[25]=30;
			if(GameSetup.isUseMouse) addedTexIndex[25]=11;
			else addedTexIndex[25]=12;
			entriesInd[26]=31;
			if(GameSetup.isUseJoystick) addedTexIndex[26]=11;
			else addedTexIndex[26]=12;
			entriesInd[27]=32;
			// Force feedback is blocked when the joystick does not support it. It shows as on only
			// when it is both wanted and supported.
			if(!joystick.isFFSupported) isBlocked[27]=true;
			if(GameSetup.isUseForceFeedback & joystick.isFFSupported) addedTexIndex[27]=11;
			else addedTexIndex[27]=12;
			
			entriesInd[28]=34;
			entriesInd[29]=46;
			buttons[entriesInd[29]].textObject.SetText("Mouse sens:"+GameSetup.mouseSensitivityLevel);

			// Sizes the template box 28 relative to the slab height and stores that height in
			// ButtonImg.setupBoxSize, so later reads of that static see the new height.
			buttons[28].Resize(controllerSlab.sizeY*0.074f);
			ButtonImg.setupBoxSize=buttons[28].sizeY;
		}
		// =====================================================================
		public static void SetupMainMenu(PlayerData player, Level[] levels)
		{
			StandardSetupMenu(5,MenuType.Main);
			title="Main menu";
			menuTitle.SetText("Rolling Coaster (beta)");
			explText[0].SetText("written by Alex Rowan");
			explText[1].SetText("music by Sam Ferris");
			explTextNum=2;

			// Entry order: Play (3), Select ball (4), Select course (5), Options (1), Exit (2),
			// matching the Main branch of UpdateMenu.
			entriesInd[0]=3;
			entriesInd[1]=4;
			entriesInd[2]=5;
			entriesInd[3]=1;
			entriesInd[4]=2;
			isDisplayLevelInfo=false;

			AdjustSize();
		}
		// =====================================================================
		public static void SetupCoarseSelectMenu(ref Level currentLevel,Level[] levels,PlayerData player)
		{
			// Read player file
			player=new PlayerData(GameSetup.executablePath+"/"+GameSetup.playerPath+"/"+player.name+".plr");
			// The player is reloaded from its file by name. Because player is a by-value
			// parameter, the reloaded data is used only inside this method, while currentLevel is
			// a ref and goes back to the caller.
			player.CheckCurrent(levels);
			currentLevel=Level.CurrentLevel(levels,player);
			currentCoarse=Level.CurrentCoarse(levels,player);

			int[] coarseLevelNumberList;
			// GetAllCoarses fills parallel lists. coarseLevelNumberList[i] becomes the button
			// shown for coarse entry i, and the availability and gold lists feed the tooltip.
			coarseNames=Level.GetAllCoarses(levels,player,out coarseLevelNumberList,out isCoarseIsAvailable,out coarseGoldNeededList);
			
			StandardSetupMenu(1+coarseNames.Length,MenuType.CoarseSelect);
			title="Course";
			menuTitle.SetText("Select course");

			for(int i=0;i<coarseNames.Length;i++)
			{
				entriesInd[i]=coarseLevelNumberList[i];
				isBlocked[i]=!isCoarseIsAvailable[i];
			}
			// Back is placed last, at index coarseNames.Length, which is the index UpdateMenu
			// checks to return to the main menu.
			entriesInd[coarseNames.Length]=7;
			isDisplayCoarseInfo=true;
		}
		// =====================================================================
		public static void SetupLevelSelectMenu(Level[] levels,PlayerData player)
		{

			// Entries follow availableLevels order, so UpdateMenu can map the focused entry
			// straight to a Level.
			availableLevels=Level.GetLevelsOnCoarse(levels,currentCoarse,player);
			int nLevels=availableLevels.Length;
			int nEntryElements=1+nLevels;
			StandardSetupMenu(nEntryElements,MenuType.LevelSelect);
			int tmpInd=0;
			title="Choose level";
			menuTitle.SetText("Select level");
			explText[0].SetText("Select which level you want to race.");
			explTextNum=1;
			explTextYpos=menuTitle.sizeY;

			// For each level: the entry is blocked when the level is not available, the overlay
			// digit is its coarseNumber (an index into the 13 number textures), and the button is
			// its buttonIndexNumber. The three named levels instead use the small tiles 49, 53 and
			// 50.
			foreach(Level lvl in availableLevels)
			{
				isBlocked[tmpInd]=!lvl.IsAvailable(player);					// Block level-buttons not available
				addedTexIndex[tmpInd]=lvl.coarseNumber;						// Which levelnumber on level-button
				entriesInd[tmpInd]=lvl.buttonIndexNumber;					// Which button-texture to use
				switch(lvl.name)
				{
				case "Laguna":
					entriesInd[tmpInd]=49;
					break;
				case "Highlands":
					entriesInd[tmpInd]=53;
					break;
				case "Crater":
					entriesInd[tmpInd]=50;
					break;
				}
				tmpInd++;
			}
			// Back goes at index availableLevels.Length, which UpdateMenu treats as a return to
			// coarse select.
			entriesInd[tmpInd++]=7;

			isDisplayLevelInfo=true;

			AdjustSize();
		}
		// =====================================================================
		public static void AdjustSize()
		{
			// Adjust sizes of non blocked entries
			float totSize=upperButtonsBorder+menuTitle.sizeY*1.0f;
			// Estimates the column height as top border plus title plus 1.1 times each button's
			// height. For example, 0.2 + 0.1 + 5 × 0.15 × 1.1 = 1.125 is at least 0.95, so every
			// button of the menu shrinks to ButtonImg.smallSize. The buttons are shared, so they
			// stay small in other menus too; no code in this class enlarges them again.
			for(int i=0;i<entriesInd.Length;i++)
			{
				totSize+=buttons[entriesInd[i]].sizeY*1.1f;
			}

			if(totSize>=0.95f)
			{
				totSize=upperButtonsBorder+menuTitle.sizeY*1.0f;
				for(int i=0;i<entriesInd.Length;i++)
				{
					buttons[entriesInd[i]].Resize(ButtonImg.smallSize);
					totSize+=buttons[entriesInd[i]].sizeY*1.1f;
				}
			}
		}
		// =====================================================================
		public static void RenderMenu(Device device,Camera camera,LightProperties light,Counter counter,Level currentLevel,PlayerData player,MouseKeyboardHandler mouse,JoystickHandler joystick,Control parent)
		{
			// Buttons start below upperButtonsBorder in a column set by the first entry's button
			// centre. The controller menu instead starts at the left border, just under the title.
			float currYOffset=upperButtonsBorder;
			middleLeftBorder=buttons[entriesInd[0]].posXCenter;
			if(currentMenu == MenuType.ControllerSetup)
			{
				middleLeftBorder=leftBorder;
				currYOffset=menuTitle.sizeY*1.0f+0.02f;
			}

			// Draw title
			if(currentMenu!=MenuType.CoarseSelect)
			{
				// Explanation lines are stacked upward from 0.98 using the first line's height h:
				// y = 0.98 − h × 0.9 × (explTextNum − i). With h = 0.04 and two lines, they land
				// at 0.908 and 0.944.
				for(int i=0;i<explTextNum;i++)
				{
					explText[i].SetSize(0.04f);
					explText[i].DrawText(leftBorder,0.98f-explText[0].sizeY*0.9f*(explTextNum-i),System.Drawing.Color.White,0.04f,false,camera,light,counter,device);
				}
				menuTitle.DrawText(menuTitle.posXCenter,upperBorder,System.Drawing.Color.White,0.15f,false,camera,light,counter,device);
			}
			else
			{
				// Coarse select draws no title or explanations and sets the title height to 0, so
				// offsets later computed from menuTitle.sizeY leave no gap for it.
				currYOffset=0.02f;
				middleLeftBorder=leftBorder;
				menuTitle.sizeY=0;
			}

			// Draw buttons
			float displayPosX=middleLeftBorder;
			float maxsizex=0;
			// While leaving, fade progress grows by the frame time and stops at 1, so a full fade
			// takes one second. The per-entry loop below resets it to 0 on frames when the menu is
			// not being left.
			if(isLeavingMenu)
			{
				timeBlanking+=counter.dt;
				if(timeBlanking>1) timeBlanking=1;
			}

			System.Drawing.Color backColor=colorNormal;
			System.Drawing.Color tmpBackground=colorNormal;
			System.Drawing.Color tmpBlockedBack=colorBack;
			System.Drawing.Color tmpLockedColor=colorLocked;
			System.Drawing.Color colorBlack=System.Drawing.Color.Black;
			System.Drawing.Color tmpFocusedColor2=System.Drawing.Color.DarkGray;
			System.Drawing.Color tmpBlockedColor;
			if(currentMenu==MenuType.ControllerSetup)
			{
				// In the controller menu, the slab is drawn before the buttons, one button row
				// below the title.
				controllerSlab.RenderButton(device,middleLeftBorder,currYOffset+buttons[0].sizeY*1.1f,colorBlack,false,numbers[0],numbersNM[0],-1,counter,camera,light);
			}
			if(currentMenu==MenuType.VideoSetup)
			{
				// The banner appears when a restart is needed: windowed but fullscreen wanted,
				// fullscreen but windowed wanted, or fullscreen with a chosen mode other than the
				// active one. UpdateMenu applies the same test before showing SetupMadeChanges.
				if((GameSetup.isWindowed & GameSetup.isWantFullscreen) | (!GameSetup.isWindowed & !GameSetup.isWantFullscreen) | (!GameSetup.isWindowed & !DisplayModeManager.IsCurrentActive()))
				{
					restartBanner.SetOffset((1-restartBanner.sizeX)/2,0.95f-restartBanner.sizeY,colorBlack);
					restartBanner.UpdateEffect(counter,false,-1,numbers[0],numbersNM[0]);
					restartBanner.effect.CommitChanges();
					restartBanner.DrawPrimitives(device,counter);
				}
			}
			// For each entry, the loop picks its colour, moves the layout cursor, draws the button
			// and records its pixel rectangle. The order matters, because the column-wrap test
			// uses the widest button seen so far.
			for(int i=0;i<entries.Length;i++)
			{
				if(i==currentEntry)
				{
					backColor=tmpFocusedColor2;
				}
				else
				{
					backColor=colorBlack;
				}
				if(isLeavingMenu)
				{
					// Alpha is (1 − t) × 255, so at t = 0.4 each colour drops to alpha 153. The
					// locked colour peaks at 200 instead of 255.
					backColor=System.Drawing.Color.FromArgb((int) ((1-timeBlanking)*255),backColor);
					tmpBackground=System.Drawing.Color.FromArgb((int) ((1-timeBlanking)*255),colorBlack);
					tmpBlockedBack=System.Drawing.Color.FromArgb((int) ((1-timeBlanking)*255),tmpBlockedBack);
					tmpLockedColor=System.Drawing.Color.FromArgb((int) ((1-timeBlanking)*200),tmpLockedColor);
				}
				else
				{
					timeBlanking=0;
				}
				// Focus needs the entry to be current and unblocked, so a blocked entry under the
				// cursor never looks focused.
				bool isFocus=(i==currentEntry && !isBlocked[currentEntry]);
				maxsizex=Math.Max(maxsizex,buttons[entriesInd[i]].sizeX);
				
				if(currentMenu == MenuType.ControllerSetup)
				{
					// Entry 1 starts the keyboard column a quarter of the slab width in. Entries
					// 10 and 17 go back to the same top and move a further quarter right for the
					// mouse and joystick. Entries 12 and 19 leave two blank rows, at the same
					// points where UpdateMenu adds 2 to the action number.
					if(i > 0 & i < 24)
					{
						if(i==12 | i==19)
						{
							currYOffset += buttons[entriesInd[i]].sizeY*1.1f*2;
						}
						if(i==1)
						{
							displayPosX=middleLeftBorder + controllerSlab.sizeX*0.25f;
							currYOffset=0.02f+menuTitle.sizeY*1.0f+buttons[7].sizeY*1.1f+controllerSlab.sizeY*0.18f;
						}
						if(i==10 | i==17)
						{
							currYOffset=0.02f+menuTitle.sizeY*1.0f+buttons[7].sizeY*1.1f+controllerSlab.sizeY*0.18f;
							displayPosX+=controllerSlab.sizeX*0.25f;
						}
					}
					else if(i == 24)
					{
						// Entry 24 starts the toggles below the slab at the left edge. Entry 27
						// sits beside 26, entry 28 goes one column further right level with 24,
						// and entry 29 returns to the middle column level with 25. Steps use
						// button 31's size.
						currYOffset=0.02f+menuTitle.sizeY*1.0f+buttons[0].sizeY*1.2f+controllerSlab.sizeY;
						displayPosX=middleLeftBorder;
					}
					else if(i == 27)
					{
						currYOffset -= buttons[31].sizeY*1.1f;
						displayPosX+=buttons[31].sizeX*1.025f;
					}
					else if(i == 28)
					{
						displayPosX+=buttons[31].sizeX*1.025f;
						currYOffset-=buttons[31].sizeY*1.1f*3;
					}
					else if(i == 29)
					{
						displayPosX-=buttons[31].sizeX*1.025f;
					}
				}
				else
				{
					// When the next button would pass 0.98, layout wraps: back to the top under
					// the title (or to 0.02 with an extra 0.02 gap in coarse select), moving right
					// by the widest button so far × 1.025.
					if(currYOffset+buttons[entriesInd[i]].sizeY > 0.98f)
					{
						if(currentMenu != MenuType.CoarseSelect) currYOffset=upperButtonsBorder+menuTitle.sizeY*1.0f;
						else
						{
							displayPosX+=0.02f;
							currYOffset=0.02f;
						}
						displayPosX+=maxsizex*1.025f;
					}
				}
				tmpBlockedColor=colorBlack;
				if(isFocus) tmpBlockedColor=tmpFocusedColor2;
				// Blocked entries are drawn grey at 40% alpha, except in level select, where they
				// are drawn red.
				if(isBlocked[i])
				{
					if(currentMenu != MenuType.LevelSelect)
						tmpBlockedColor=CommonTasks.ColorFromRGBA(0.3f,0.3f,0.3f,0.4f);
					// Give red feeling to buttons not yet ready
					else tmpBlockedColor=CommonTasks.ColorFromRGBA(0.6f,0,0,0.4f);
				}
				// In level select, a completed, available and unblocked level gets +0.2 on red and
				// green; any other level gets +0.2 on green only. The else belongs to the inner
				// if, so the Back entry after the levels gets no tint. Starting from black, for
				// example, the results are (0.2, 0.2, 0) and (0, 0.2, 0).
				if(currentMenu == MenuType.LevelSelect)
				{
					// Give completeness feeling
					if(i<availableLevels.Length) if(availableLevels[i].isCompleted & availableLevels[i].IsAvailable(player) & !isBlocked[i]) 
					{
						tmpBlockedColor=CommonTasks.ColorFromRGBA(tmpBlockedColor.R/255.0f+0.2f,tmpBlockedColor.G/255.0f+0.2f,tmpBlockedColor.B/255.0f,tmpBlockedColor.A/255.0f);
					}
					else
					{
						tmpBlockedColor=CommonTasks.ColorFromRGBA(tmpBlockedColor.R/255.0f,tmpBlockedColor.G/255.0f+0.2f,tmpBlockedColor.B/255.0f,tmpBlockedColor.A/255.0f);
					}
				}
				// addedTexIndex[i] chooses the overlay, such as a level digit or the on/off mark,
				// drawn with the button.
				buttons[entriesInd[i]].RenderButton(device,displayPosX,currYOffset,tmpBlockedColor,isFocus,numbers[addedTexIndex[i]],numbersNM[addedTexIndex[i]],i,counter,camera,light);
				// Converts the button's fractional position and size to client pixels. For
				// example, y = 0.3 in a 600-pixel-high window is stored as 180.
				ypos[i]=(int) (currYOffset*GameSetup.windowSizeY);
				xpos[i]=(int) (displayPosX*GameSetup.windowSizeX);
				dx[i]=(int) (buttons[entriesInd[i]].sizeX*GameSetup.windowSizeX);
				dy[i]=(int) (buttons[entriesInd[i]].sizeY*GameSetup.windowSizeY);

				// Every branch advances by 1.1 times the button's height, which leaves a 10% gap
				// below each button.
				if(currentMenu == MenuType.ControllerSetup)
				{
					if(i > 0 & i < 24)
					{
						currYOffset+=buttons[entriesInd[i]].sizeY*1.1f;
					}
					else currYOffset += buttons[entriesInd[i]].sizeY*1.1f;
				}
				else
				{
					if(currentMenu != MenuType.CoarseSelect) currYOffset += buttons[entriesInd[i]].sizeY*1.1f;
					else currYOffset += buttons[entriesInd[i]].sizeY*1.1f;
				}
			}

			// Draw explanations
			if(currentMenu == MenuType.VideoSetup)
			{
				if(GameSetup.isWantFullscreen)
				{
					// In fullscreen mode, the chosen resolution is shown as text just below the
					// last button.
					txt[0].SetText("Resolution: "+DisplayModeManager.CurrentToString());
					txt[0].SetSize(ButtonImg.largeSize);
					txt[0].DrawText(txt[0].posXCenter,currYOffset+0.02f,colvStd,ButtonImg.largeSize,false,camera,light,counter,device);
				}
			}
			if(isDisplayLevelInfo && isMouseOverEntry && currentEntry<availableLevels.Length)
			{
				float otherOffset=upperButtonsBorder;


				// Display textoberver at mouse-position.
				System.Drawing.Point p=System.Windows.Forms.Cursor.Position;
				// In windowed mode, the screen cursor is turned into client coordinates. The
				// border offset is the window height minus the client height minus the top margin.
				// For example, with Height 630, a 600-high client area and a zero margin, the
				// border is 30; a cursor at Y 430 with Top 100 then gives 300, which is 0.5 of
				// 600.
				int borderOffsetY=0;
				int posXMouse=0,posYMouse=0;
				if(GameSetup.isWindowed)
				{
					borderOffsetY=parent.Height-parent.ClientRectangle.Height-parent.Margin.Top;
					posXMouse=p.X - parent.Left - parent.Margin.Left;
					posYMouse=p.Y - parent.Top - borderOffsetY;
				}
				else
				{
					posXMouse=p.X;
					posYMouse=p.Y;
				}
				float relposx=posXMouse / (float) GameSetup.windowSizeX;
				float relposy=posYMouse / (float) GameSetup.windowSizeY;

				// Tooltip lines are drawn from the cursor downward. Each line is moved down by the
				// height of the one before it and sized by its txtArg factor.
				for(int i=0;i<numTextStringsToDisplay;i++)
				{
					txt[i].DrawText(relposx,relposy,txt[i].color,ButtonImg.largeSize*txtArg[i],
											false,camera,light,counter,device);
					relposy+=txt[i].sizeY;
				}
			}
			// On the main menu, hovering Play shows the one-line hint in txt[29] that UpdateMenu
			// prepared.
			if(currentMenu == MenuType.Main & isMouseOverEntry & currentEntry==0)
			{

				// Display textoberver at mouse-position.
				System.Drawing.Point p=System.Windows.Forms.Cursor.Position;
				int borderOffsetY=0;
				int posXMouse=0,posYMouse=0;
				if(GameSetup.isWindowed)
				{
					borderOffsetY=parent.Height-parent.ClientRectangle.Height-parent.Margin.Top;
					posXMouse=p.X - parent.Left - parent.Margin.Left;
					posYMouse=p.Y - parent.Top - borderOffsetY;
				}
				else
				{
					posXMouse=p.X;
					posYMouse=p.Y;
				}
				float relposx=posXMouse / (float) GameSetup.windowSizeX;
				float relposy=posYMouse / (float) GameSetup.windowSizeY;
				txt[29].DrawText(relposx,relposy,txt[29].color,ButtonImg.largeSize*txtArg[29],false,camera,light,counter,device);
			}
			// The player tooltip covers the file entries and also the New player entry, whose
			// index equals nPlayerFiles.
			if(currentMenu == MenuType.PlayerSelect & isMouseOverEntry & currentEntry<=nPlayerFiles)
			{
				// Display textoberver at mouse-position.
				System.Drawing.Point p=System.Windows.Forms.Cursor.Position;
				int borderOffsetY=0;
				int posXMouse=0,posYMouse=0;
				if(GameSetup.isWindowed)
				{
					borderOffsetY=parent.Height-parent.ClientRectangle.Height-parent.Margin.Top;
					posXMouse=p.X - parent.Left - parent.Margin.Left;
					posYMouse=p.Y - parent.Top - borderOffsetY;
				}
				else
				{
					posXMouse=p.X;
					posYMouse=p.Y;
				}
				float relposx=posXMouse / (float) GameSetup.windowSizeX;
				float relposy=posYMouse / (float) GameSetup.windowSizeY;

				for(int i=0;i<numTextStringsToDisplay;i++)
				{
					txt[i].DrawText(relposx,relposy,txt[i].color,ButtonImg.largeSize*txtArg[i],
											false,camera,light,counter,device);
					relposy+=txt[i].sizeY;
				}
			}

			// Draw coarse info
			if(isDisplayCoarseInfo & isMouseOverEntry)
			{
				float otherOffset=upperButtonsBorder;

				// Display textoberver at mouse-position
				System.Drawing.Point p=System.Windows.Forms.Cursor.Position;
				int borderOffsetY=0;
				int posXMouse=0,posYMouse=0;
				if(GameSetup.isWindowed)
				{
					borderOffsetY=parent.Height-parent.ClientRectangle.Height-parent.Margin.Top;
					posXMouse=p.X - parent.Left - parent.Margin.Left;
					posYMouse=p.Y - parent.Top - borderOffsetY;
				}
				else
				{
					posXMouse=p.X;
					posYMouse=p.Y;
				}
				float relposx=posXMouse / (float) GameSetup.windowSizeX;
				float relposy=posYMouse / (float) GameSetup.windowSizeY;

				// Coarse tooltip lines are drawn the same way, using the line count UpdateMenu
				// last set.
				for(int i=0;i<numTextStringsToDisplay;i++)
				{
					txt[i].DrawText(relposx,relposy,txt[i].color,ButtonImg.largeSize*txtArg[i],
											false,camera,light,counter,device);
					relposy+=txt[i].sizeY;
				}
			}

			// Draw ball
			if(isDisplayBallInfo)
			{
				currYOffset=0.5f;
				displayPosX=0.61f;
				txt[4].DrawText(displayPosX,currYOffset,txt[4].color,ButtonImg.smallSize,false,camera,light,counter,device);
				currYOffset+=txt[4].sizeY+0.01f;
				txt[5].DrawText(displayPosX,currYOffset,txt[5].color,ButtonImg.smallSize,false,camera,light,counter,device);
				currYOffset+=txt[5].sizeY+0.01f;
				txt[6].DrawText(displayPosX,currYOffset,txt[6].color,ButtonImg.smallSize,false,camera,light,counter,device);
				currYOffset+=txt[6].sizeY+0.01f;
				txt[7].DrawText(displayPosX,currYOffset,txt[7].color,ButtonImg.smallSize,false,camera,light,counter,device);
				currYOffset+=txt[7].sizeY+0.01f;
				txt[9].DrawText(displayPosX,currYOffset,txt[9].color,ButtonImg.smallSize,false,camera,light,counter,device);
				currYOffset+=txt[9].sizeY+0.01f;

				// Depth testing is off while the preview ball is drawn, so the scene's depth
				// values cannot hide it. It is switched back on straight afterwards.
				device.RenderState.ZBufferEnable=false;
				sampleBall.UpdateEffect(cameraBall,light,counter);
				sampleBall.effect.CommitChanges();
				sampleBall.DrawPrimitives(device,counter);
				device.RenderState.ZBufferEnable=true;
			}
			if(currentMenu == MenuType.CoarseSelect |
				currentMenu == MenuType.BallSelect |
				currentMenu == MenuType.LevelSelect)
			{
				// The creds total set by UpdateMenu is drawn right-aligned at the bottom, only in
				// the coarse, ball and level menus.
				textTotalGold.SetSize(0.1f);
				textTotalGold.DrawText(0.98f-textTotalGold.sizeX*1,1.0f-textTotalGold.sizeY,
					System.Drawing.Color.White,0.1f,false,camera,light,counter,device);
			}
		}
		// =====================================================================
		public static string DisplayControllerString(int i,MouseKeyboardHandler mouse,JoystickHandler joystick)
		{
			// Turns a binding entry number into its label. 1 to 9 give the names of
			// KeyboardHandler.keys[0..8]. 10 to 16 (mouse) and 17 to 23 (joystick) give "Button
			// n", where n is the 0-based mapped button plus 1. An unmapped action, which returns a
			// negative index, or any other number gives "". For example, mapped index 2 is shown
			// as "Button 3".
			int buttonNumber=0;
			string CtrlString="";
			switch(i)
			{
			// Keyboard
			case 1:
				CtrlString=KeyboardHandler.keys[0].ToString();
				break;
			case 2:
				CtrlString=KeyboardHandler.keys[1].ToString();
				break;
			case 3:
				CtrlString=KeyboardHandler.keys[2].ToString();
				break;
			case 4:
				CtrlString=KeyboardHandler.keys[3].ToString();
				break;
			case 5:
				CtrlString=KeyboardHandler.keys[4].ToString();
				break;
			case 6:
				CtrlString=KeyboardHandler.keys[5].ToString();
				break;
			case 7:
				CtrlString=KeyboardHandler.keys[6].ToString();
				break;
			case 8:
				CtrlString=KeyboardHandler.keys[7].ToString();
				break;
			case 9:
				CtrlString=KeyboardHandler.keys[8].ToString();
				break;
			// Mouse
			case 10:
				buttonNumber=mouse.ButtonMapped(MouseKeyboardHandler.Action.Accelerate);
				if(buttonNumber >= 0) CtrlString="Button "+(buttonNumber+1);
				break;
			case 11:
				buttonNumber=mouse.ButtonMapped(MouseKeyboardHandler.Action.Break);
				if(buttonNumber >= 0) CtrlString="Button "+(buttonNumber+1);
				break;
			case 12:
				buttonNumber=mouse.ButtonMapped(MouseKeyboardHandler.Action.Jump);
				if(buttonNumber >= 0) CtrlString="Button "+(buttonNumber+1);
				break;
			case 13:
				buttonNumber=mouse.ButtonMapped(MouseKeyboardHandler.Action.SpeedBoost);
				if(buttonNumber >= 0) CtrlString="Button "+(buttonNumber+1);
				break;
			case 14:
				buttonNumber=mouse.ButtonMapped(MouseKeyboardHandler.Action.TimeShift);
				if(buttonNumber >= 0) CtrlString="Button "+(buttonNumber+1);
				break;
			case 15:
				buttonNumber=mouse.ButtonMapped(MouseKeyboardHandler.Action.GearUp);
				if(buttonNumber >= 0) CtrlString="Button "+(buttonNumber+1);
				break;
			case 16:
				buttonNumber=mouse.ButtonMapped(MouseKeyboardHandler.Action.GearDown);
				if(buttonNumber >= 0) CtrlString="Button "+(buttonNumber+1);
				break;
			// Joystick
			case 17:
				buttonNumber=joystick.ButtonMapped(JoystickHandler.Action.Acc);
				if(buttonNumber >= 0) CtrlString="Button "+(buttonNumber+1);
				break;
			case 18:
				buttonNumber=joystick.ButtonMapped(JoystickHandler.Action.Break);
				if(buttonNumber >= 0) CtrlString="Button "+(buttonNumber+1);
				break;
			case 19:
				buttonNumber=joystick.ButtonMapped(JoystickHandler.Action.Jump);
				if(buttonNumber >= 0) CtrlString="Button "+(buttonNumber+1);
				break;
			case 20:
				buttonNumber=joystick.ButtonMapped(JoystickHandler.Action.Speed);
				if(buttonNumber >= 0) CtrlString="Button "+(buttonNumber+1);
				break;
			case 21:
				buttonNumber=joystick.ButtonMapped(JoystickHandler.Action.Time);
				if(buttonNumber >= 0) CtrlString="Button "+(buttonNumber+1);
				break;
			case 22:
				buttonNumber=joystick.ButtonMapped(JoystickHandler.Action.GearUp);
				if(buttonNumber >= 0) CtrlString="Button "+(buttonNumber+1);
				break;
			case 23:
				buttonNumber=joystick.ButtonMapped(JoystickHandler.Action.GearDown);
				if(buttonNumber >= 0) CtrlString="Button "+(buttonNumber+1);
				break;
			}
			return CtrlString;
		}
		// =====================================================================
		public static void DisplayControllerData(int i,int x,int y,MouseKeyboardHandler mouse,JoystickHandler joystick)
		{
			int buttonNumber=0;
			string CtrlString="";
			switch(i)
			{
			// Keyboard
			case 1:
				CtrlString=KeyboardHandler.keys[0].ToString();
				break;
			case 2:
				CtrlString=KeyboardHandler.keys[1].ToString();
				break;
			case 3:
				CtrlString=KeyboardHandler.keys[2].ToString();
				break;
			case 4:
				CtrlString=KeyboardHandler.keys[3].ToString();
				break;
			case 5:
				CtrlString=KeyboardHandler.keys[4].ToString();
				break;
			case 6:
				CtrlString=KeyboardHandler.keys[5].ToString();
				break;
			case 7:
				CtrlString=KeyboardHandler.keys[6].ToString();
				break;
			case 8:
				CtrlString=KeyboardHandler.keys[7].ToString();
				break;
			case 9:
				CtrlString=KeyboardHandler.keys[8].ToString();
				break;
			// Mouse
			case 10:
				buttonNumber=mouse.ButtonMapped(MouseKeyboardHandler.Action.Accelerate);
				if(buttonNumber >= 0) CtrlString="Button "+(buttonNumber+1);
				break;
			case 11:
				buttonNumber=mouse.ButtonMapped(MouseKeyboardHandler.Action.Break);
				if(buttonNumber >= 0) CtrlString="Button "+(buttonNumber+1);
				break;
			case 12:
				buttonNumber=mouse.ButtonMapped(MouseKeyboardHandler.Action.Jump);
				if(buttonNumber >= 0) CtrlString="Button "+(buttonNumber+1);
				break;
			case 13:
				buttonNumber=mouse.ButtonMapped(MouseKeyboardHandler.Action.SpeedBoost);
				if(buttonNumber >= 0) CtrlString="Button "+(buttonNumber+1);
				break;
			case 14:
				buttonNumber=mouse.ButtonMapped(MouseKeyboardHandler.Action.TimeShift);
				if(buttonNumber >= 0) CtrlString="Button "+(buttonNumber+1);
				break;
			case 15:
				buttonNumber=mouse.ButtonMapped(MouseKeyboardHandler.Action.GearUp);
				if(buttonNumber >= 0) CtrlString="Button "+(buttonNumber+1);
				break;
			case 16:
				buttonNumber=mouse.ButtonMapped(MouseKeyboardHandler.Action.GearDown);
				if(buttonNumber >= 0) CtrlString="Button "+(buttonNumber+1);
				break;
			// Joystick
			case 17:
				buttonNumber=joystick.ButtonMapped(JoystickHandler.Action.Acc);
				if(buttonNumber >= 0) CtrlString="Button "+(buttonNumber+1);
				break;
			case 18:
				buttonNumber=joystick.ButtonMapped(JoystickHandler.Action.Break);
				if(buttonNumber >= 0) CtrlString="Button "+(buttonNumber+1);
				break;
			case 19:
				buttonNumber=joystick.ButtonMapped(JoystickHandler.Action.Jump);
				if(buttonNumber >= 0) CtrlString="Button "+(buttonNumber+1);
				break;
			case 20:
				buttonNumber=joystick.ButtonMapped(JoystickHandler.Action.Speed);
				if(buttonNumber >= 0) CtrlString="Button "+(buttonNumber+1);
				break;
			case 21:
				buttonNumber=joystick.ButtonMapped(JoystickHandler.Action.Time);
				if(buttonNumber >= 0) CtrlString="Button "+(buttonNumber+1);
				break;
			case 22:
				buttonNumber=joystick.ButtonMapped(JoystickHandler.Action.GearUp);
				if(buttonNumber >= 0) CtrlString="Button "+(buttonNumber+1);
				break;
			case 23:
				buttonNumber=joystick.ButtonMapped(JoystickHandler.Action.GearDown);
				if(buttonNumber >= 0) CtrlString="Button "+(buttonNumber+1);
				break;
			}
		}
		// =====================================================================
		public static bool UpdateMenu(Microsoft.DirectX.DirectInput.KeyboardState state,MouseKeyboardHandler mouse,JoystickHandler joystick,Camera camera,Counter counter,Control parent,BlankScreen blanker,Level[] levels,ref Level currentLevel,Audio ourAudio,PlayerBall ball,Device device,ref PlayerData player,LavaMap lava,ref Score scoreObj)
		{
			// Returns true while the menu stays open. It returns false once the leaving fade has
			// finished, a level is resumed, restarted or left, or exit is chosen. Work runs in
			// this order: camera, fade, navigation, hover, tooltip text, select detection, name
			// and binding capture, then dispatch.
			bool isInMenu=true;

			// The in-game and after-level menus leave the camera and the creds text untouched, so
			// the paused level view stays as it was.
			if(isInGameMenu | isAfterLevelMenu)
			{
			}
			else
			{
				textTotalGold.SetText("Total creds: "+player.totalGold);

				cameraTime+=counter.dt;
				float r=20.0f;
				float ratio=1.2f;
				// In level select, the camera flies to 120 units from the hovered level, along the
				// direction from (127.5, 0, 127.5) to that level. The direction's Y is raised to
				// at least 5 before normalising, and the height is never lower than 1.2 ×
				// worldMapHeight.
				if(currentMenu == MenuType.LevelSelect)
				{
					Vector3 vecStd=currentLevel.worldPos - new Vector3(127.5f,0.0f,127.5f);
					vecStd.Y=Math.Max(5,vecStd.Y/3);
					vecStd.Normalize();
					Vector3 nocamPos=currentLevel.worldPos + vecStd*120;
					nocamPos.Y=Math.Max(nocamPos.Y,GameSetup.worldMapHeight*1.2f);
					Vector3 lookat=currentLevel.worldPos - nocamPos;
					lookat.Normalize();
					Vector3 up=FMath.Up();
					Vector3 left=Vector3.Cross(up,lookat);
					left.Normalize();
					camera.Fly(nocamPos,lookat,left,1,counter.dt);
					camera.BuildView();
				}
				else
				{
					// The orbit is x = worldXSize × (0.5 + 1.2 cos(t/20)) and z = worldZSize ×
					// (0.5 + 1.2 sin(t/20)), one lap about every 126 seconds. At t = 0 the camera
					// is at x = 1.7 × worldXSize, z = 0.5 × worldZSize. Its height follows the
					// current level.
					Vector3 camPos=new Vector3(GameSetup.worldXSize*ratio*(0.5f/ratio+FMath.Cos(cameraTime/r)),GameSetup.worldHeight*0.7f+currentLevel.worldPos.Y,GameSetup.worldZSize*ratio*(0.5f/ratio+FMath.Sin(cameraTime/r)));
					Vector3 up=FMath.Up();
					Vector3 lookat=cameraLookAt-camPos;
					lookat.Normalize();
					Vector3 left=Vector3.Cross(up,lookat);
					left.Normalize();
					// Rebuilding lookat from left × up removes its vertical part, so the camera
					// looks level toward the centre instead of down at it.
					lookat=Vector3.Cross(left,up);
					lookat.Normalize();
					camera.Fly(camPos,lookat,left,1,counter.dt);
					camera.BuildView();
				}
			}

			if(isLeavingMenu)
			{
				if(!(ourAudio is null))
				{
					// Audio volume is in hundredths of a decibel, and −10000 is silence. It drops
					// by 3000 per second, for example by 150 when dt is 0.05, and is clamped at
					// −10000.
					int newVolume=ourAudio.Volume - (int) (3000.0f*counter.dt);
					if(newVolume < -10000) newVolume=-10000;
					ourAudio.Volume=newVolume;
				}
				// The menu stays open while the blanker fades. On the first frame after the fade,
				// isLeavingMenu is cleared and false is returned once.
				if(blanker.isBlanking) return true;
				else
				{
					isLeavingMenu=false;
					isInMenu=false;
				}
				return isInMenu;
			}
			else
			{
				if(!(state is null))
				{
					// Navigation is edge-triggered: a held arrow key moves the focus once and does
					// not repeat until it is released.
					if(state[Microsoft.DirectX.DirectInput.Key.UpArrow])
					{
						if(!isUpPressed)
						{
							isUpPressed=true;
							UpMenu(parent,player);
						}
					}
					else isUpPressed=false;
					if(state[Microsoft.DirectX.DirectInput.Key.DownArrow])
					{
						if(!isDownPressed)
						{
							isDownPressed=true;
							DownMenu(parent,player);
						}
					}
					else isDownPressed=false;
				}
				// A stick reading beyond ±50 counts as up or down, latched in the same way as the
				// arrow keys.
				if(joystick.leftY < -50 )
				{
					if(!isUpStick)
					{
						isUpStick=true;
						UpMenu(parent,player);
					}
				}
				else isUpStick=false;
				if(joystick.leftY > 50)
				{
					if(!isDownStick)
					{
						isDownStick=true;
						DownMenu(parent,player);
					}
				}
				else isDownStick=false;
				// Hover is worked out again every frame from the rectangles RenderMenu stored last
				// frame.
				isMouseOverEntry=false;
				int posXMouse,borderOffsetY,posYMouse;
				if(GameSetup.isWindowed)
				{
					borderOffsetY=parent.Height-parent.ClientRectangle.Height-parent.Margin.Top;
					posXMouse=Cursor.Position.X - parent.Left - parent.Margin.Left;
					posYMouse=Cursor.Position.Y - parent.Top - borderOffsetY;
				}
				else
				{
					posXMouse=Cursor.Position.X;
					posYMouse=Cursor.Position.Y;
				}
				for(int i=0;i<entries.Length;i++)
				{
					// The comparisons are strict, so a zero-size rectangle from a menu that has
					// not been rendered yet can never match.
					if(posXMouse > xpos[i] & posXMouse < xpos[i]+dx[i] & posYMouse > ypos[i] & posYMouse < ypos[i]+dy[i])
					{
						// During binding capture or name entry, hover does not move the focus, so
						// the captured input still goes to the entry that was chosen. oldEntry is
						// updated only when no key or stick is held, because UpMenu and DownMenu
						// set it themselves.
						if(!isKeyboardSetupWasPressed & !isKeyboardSetupPressed & !isMouseSetupPressed & !isMouseSetupWasPressed & !isJoystickSetupPressed & !isJoystickSetupWasPressed & !isEnterNamePressed & !isEnterNameWasPressed)
						{
							if(!isUpStick & !isDownStick & !isUpPressed & !isDownPressed) oldEntry=currentEntry;
							currentEntry=i;
						}
						isMouseOverEntry=true;
					}
				}
				if(currentMenu == MenuType.LevelSelect)
				{
					// In level select, currentLevel follows the focused level entry. The Back
					// entry keeps the last level, and the lava target fraction follows
					// currentLevel.
					if(currentEntry<availableLevels.Length)
					{
						currentLevel=availableLevels[currentEntry];
					}
					lava.wantedLavaFraction=currentLevel.lavaFrationStart;
				}
				if(isDisplayBallInfo)
				{
					// Change preview-ball if needed
					int prevBall=-1;
					// prevBall stays −1 until the preview has a texture, which forces the first
					// load. After that, textures reload only when the focused entry differs from
					// the shown type.
					if(sampleBall.textures[0] != null) prevBall=sampleBall.ballType;
					if(prevBall != currentEntry)
					{
						sampleBall.ballType=currentEntry;
						sampleBall.SetInitialBallProperties();
						sampleBall.LoadTexture(device);
					}

					// Animate preview ball
					float r=5.0f;
					// The rotation axis slowly wanders, and each frame turns the ball by |axis| ×
					// dt × 0.1 radians around it.
					Vector3 axis=new Vector3(r*FMath.Cos(counter.timeSecs*0.1f),
											  r*FMath.Cos(counter.timeSecs*0.014f),
											  r*FMath.Sin(counter.timeSecs*0.12f));
					sampleBall.move.rotationMatrix=sampleBall.move.rotationMatrix*Matrix.RotationAxis(axis,axis.Length()*counter.dt*0.1f);

					int disp=0;
					string[] splitStr;
					// Line layout: 0 is "Ball:"; 1 to 3 are up to three description parts from
					// ballTypeInfo, split at the first two newlines and cleared first; 4 is creds,
					// red when unaffordable; 5 is speed; 6 and 7 are the traction levels; 8 is
					// turn ratio; 9 is gears; 10 is abilities.
					txt[disp++].SetText("Ball:");
					splitStr=PlayerBall.ballTypeInfo[sampleBall.ballType].Split(new char[]{'\n'},3);
					txt[disp++].SetText("");
					txt[disp++].SetText("");
					txt[disp++].SetText("");
					for(int i=0;i<splitStr.Length;i++)
					{
						txt[i+1].SetText(splitStr[i]);
					}
					if(PlayerBall.goldNeeded[sampleBall.ballType]>player.totalGold) txt[disp].SetColor(System.Drawing.Color.Red);
					else txt[disp].SetColor(System.Drawing.Color.White);
					txt[disp++].SetText("Creds needed for play: "+PlayerBall.goldNeeded[sampleBall.ballType]);
					// Speed is rounded up to a multiple of 50, then divided by 10. For example, a
					// maxSpeed of 430 becomes 450 and is shown as "45".
					float vel=FMath.Ceil(sampleBall.rollinProp.maxSpeed/50)*50;
					txt[disp].SetColor(System.Drawing.Color.White);
					txt[disp++].SetText("Maximum speed: "+(vel/10).ToString("N0"));
					// Find traction for metal
					string level="average";
					if(sampleBall.rollinProp.metalFricCoef <0.4f) level="worthless";
					else if(sampleBall.rollinProp.metalFricCoef <0.9f) level="bad";
					else if(sampleBall.rollinProp.metalFricCoef <1.5f) level="poor";
					else if(sampleBall.rollinProp.metalFricCoef <2.0f) level="average";
					else if(sampleBall.rollinProp.metalFricCoef <2.5f) level="good";
					else if(sampleBall.rollinProp.metalFricCoef <3.5f) level="very good";
					else if(sampleBall.rollinProp.metalFricCoef <4.5f) level="excellent";
					else level="supreme";
					txt[disp].SetColor(System.Drawing.Color.White);
					txt[disp++].SetText("Flat surface traction: "+level);
					// Find traction for snow
					if(sampleBall.rollinProp.snowFricCoef <0.2f) level="worthless";
					else if(sampleBall.rollinProp.snowFricCoef <0.5f) level="bad";
					else if(sampleBall.rollinProp.snowFricCoef <0.9f) level="poor";
					else if(sampleBall.rollinProp.snowFricCoef <1.4f) level="average";
					else if(sampleBall.rollinProp.snowFricCoef <1.8f) level="good";
					else if(sampleBall.rollinProp.snowFricCoef <2.4f) level="very good";
					else if(sampleBall.rollinProp.snowFricCoef <2.9f) level="excellent";
					else level="supreme";
					txt[disp].SetColor(System.Drawing.Color.White);
					txt[disp++].SetText("Slippery surface traction: "+level);
					// Find control for sliding
					if(sampleBall.rollinProp.controllerRotationSpeed <0.1f) level="worthless";
					else if(sampleBall.rollinProp.controllerRotationSpeed <0.3f) level="bad";
					else if(sampleBall.rollinProp.controllerRotationSpeed <0.5f) level="poor";
					else if(sampleBall.rollinProp.controllerRotationSpeed <0.7f) level="average";
					else if(sampleBall.rollinProp.controllerRotationSpeed <0.9f) level="good";
					else if(sampleBall.rollinProp.controllerRotationSpeed <1.3f) level="very good";
					else if(sampleBall.rollinProp.controllerRotationSpeed <1.6f) level="excellent";
					else level="supreme";
					txt[disp].SetColor(System.Drawing.Color.White);
					txt[disp++].SetText("Turn ratio: ");
					if(PlayerBall.ballNumGears[sampleBall.ballType]>0) {txt[disp].SetColor(System.Drawing.Color.White);txt[disp++].SetText("Number of gears: "+PlayerBall.ballNumGears[sampleBall.ballType]);}
					else {txt[disp].SetColor(System.Drawing.Color.White);txt[disp++].SetText("Single geared");}
					txt[disp].SetColor(System.Drawing.Color.White);
					txt[disp++].SetText("Abilities:");
				}
				if(currentMenu == MenuType.Main & currentEntry == 0)
				{
					// Hovering Play on the main menu prepares a gold hint naming the level and
					// coarse number that Play will start.
					txt[29].SetColor(System.Drawing.Color.Gold);
					txt[29].SetText("Press to start: "+currentLevel.name+" "+currentLevel.coarseNumber);
					txtArg[29]=1.0f;
				}
				if(currentMenu==MenuType.PlayerSelect)
				{
					// Player tooltips and deletion apply only to a file entry under the mouse.
					// Keyboard focus alone shows nothing.
					if(nPlayerFiles > 0 & currentEntry < nPlayerFiles & currentEntry >= 0 & isMouseOverEntry)
					{
						// Delete player option
						bool isFileDeleted=false;
						if(!(KeyboardHandler.state is null))
						{
							// Hold-to-delete works like this: the first frame with
							// LeftShift+Delete starts a 4-second countdown, and later frames
							// subtract dt. Once the timer goes below 0, the file is deleted and
							// the list is rebuilt. Releasing either key resets the countdown. At
							// 60 frames per second, that is about 241 held frames.
							if(KeyboardHandler.state[Microsoft.DirectX.DirectInput.Key.LeftShift] & KeyboardHandler.state[Microsoft.DirectX.DirectInput.Key.Delete])
							{
								bool allowDelete=false;
								if(isDeleteingFile)
								{
									timeUntilDelete-=counter.dt;
									if(timeUntilDelete<0) allowDelete=true;
								}
								else
								{
									isDeleteingFile=true;
									timeUntilDelete=4;
								}
								if(allowDelete)
								{
									string str=GameSetup.executablePath+"/"+GameSetup.playerPath+"/"+playerFileNames[currentEntry];
									try
									{
									if(System.IO.File.Exists(str))
									{ 
										System.IO.File.Delete(str); 
									} 
									SoundHandler.PlaySound(SoundHandler.SoundType.energyUp);
									}
									catch(System.Exception ex)
									{
										MessageBox.Show("Unable to delete file "+ex.Message);
									}
									// Rebuilding clears the countdown state and renumbers the
									// files. isFileDeleted then skips this frame's tooltip, which
									// would otherwise index the old list.
									SetupPlayerSelectMenu();
									isFileDeleted=true;
								}
							}
							else
							{
								isDeleteingFile=false;
							}
						}
						if(!isFileDeleted)
						{
							// Display info about player
							if(tmpPlayer is null | !(currentEntry==oldEntry))
							{
								// The file is read from disk only when the hovered entry changes,
								// not on every frame.
								tmpPlayer=new PlayerData(GameSetup.executablePath+"/"+GameSetup.playerPath+"/"+playerFileNames[currentEntry]);
							}
							int disp=0;
							// An unreadable file blocks its entry, so it can no longer be selected
							// as the active player.
							if(tmpPlayer.isError)
							{
								txt[disp].SetColor(System.Drawing.Color.Red);
								txt[disp].SetText("Corrupted player-file. Unable to load");
								txtArg[disp++]=0.8f;
								isBlocked[currentEntry]=true;
							}
							else if(isDeleteingFile)
							{
								txt[disp].SetColor(System.Drawing.Color.Red);
								txt[disp].SetText("Warning: Player is deleted in "+timeUntilDelete.ToString("N1")+" sec");
								txtArg[disp++]=0.8f;
								txt[disp].SetColor(System.Drawing.Color.Yellow);
								txt[disp].SetText("Keep holding SHIFT+DELETE to delete.");
								txtArg[disp++]=0.8f;
							}
							else
							{
								txt[disp].SetColor(System.Drawing.Color.Gold);
								Level dispLvl=Level.CurrentLevel(levels,tmpPlayer);
								txtArg[disp]=1.0f;
								txt[disp++].SetText("Current level: "+dispLvl.name+" "+dispLvl.coarseNumber);
								txt[disp].SetColor(System.Drawing.Color.Gold);
								txtArg[disp]=0.5f;
								txt[disp++].SetText("Levels completed: "+tmpPlayer.levelsCompleted.Length);
							}

							numTextStringsToDisplay=disp;
						}
					}
					else if(currentEntry==nPlayerFiles)
					{
						// The New player tooltip changes once typing has begun: it shows the
						// duplicate-name warning or the typing prompt.
						int disp=0;
						if(isEnterNameWasPressed)
						{
							if(isNameAlreadyExists)
							{
								txt[disp].SetColor(System.Drawing.Color.Red);
								txtArg[disp]=0.5f;
								txt[disp++].SetText("Name already exists");
							}
							else
							{
								txt[disp].SetColor(System.Drawing.Color.Green);
								txtArg[disp]=0.5f;
								txt[disp++].SetText("Type player name then press enter");
							}
						}
						else
						{
							txt[disp].SetColor(System.Drawing.Color.Green);
							txtArg[disp]=1.0f;
							txt[disp++].SetText("Select to create a new player");
						}

						numTextStringsToDisplay=disp;
					}
				}
				if(isDisplayCoarseInfo)
				{
					// Coarse entries get availability and price lines. The Back entry, past the
					// end of the list, gets no tooltip.
					if(currentEntry < isCoarseIsAvailable.Length)
					{
						int disp=0;
						if(isCoarseIsAvailable[currentEntry])
						{
							txt[disp].SetColor(System.Drawing.Color.Green);
							txtArg[disp]=1.0f;
							txt[disp++].SetText("Ready for play");
						}
						else
						{
							txt[disp].SetColor(System.Drawing.Color.Red);
							txtArg[disp]=1.0f;
							txt[disp++].SetText("Not yet available");
						}
						txt[disp].SetText("Creds needed to enter: "+coarseGoldNeededList[currentEntry]);
						txt[disp].SetColor(System.Drawing.Color.Gold);
						txtArg[disp]=0.5f;
						disp++;
						numTextStringsToDisplay=disp;
					}
					else numTextStringsToDisplay=0;
				}
				// These lines can combine, and the creds line always comes last. For example, a
				// completed level with an unclaimed time bonus shows "Level completed", "Time
				// bonus available" and "Creds needed to start: …".
				if(isDisplayLevelInfo)
				{
					int disp=0;
					if(currentLevel.IsAvailable(player) & !player.IsLevelCompleted(currentLevel))
					{
						txtArg[disp]=1.0f;
						txt[disp].SetColor(System.Drawing.Color.Green);
						txt[disp++].SetText("Ready for play");
					}
					if(!currentLevel.IsAvailable(player))
					{
						txtArg[disp]=1.0f;
						txt[disp].SetColor(System.Drawing.Color.Red);
						txt[disp++].SetText("Not yet available");
					}
					if(player.IsLevelCompleted(currentLevel))
					{
						txtArg[disp]=1.0f;
						txt[disp].SetColor(System.Drawing.Color.Gold);
						txt[disp++].SetText("Level completed");
					}
					if(currentLevel.timeToBeatGold>0 & !player.IsLevelGoldTimeAwarded(currentLevel))
					{
						txtArg[disp]=0.5f;
						txt[disp].SetColor(System.Drawing.Color.Gold);
						txt[disp++].SetText("Time bonus available");
					}
					if(currentLevel.starsToPickGold>0 & !player.IsLevelGoldStarsAwarded(currentLevel))
					{
						txtArg[disp]=0.5f;
						txt[disp].SetColor(System.Drawing.Color.Gold);
						txt[disp++].SetText("Pick-up bonus available");
					}
					txtArg[disp]=0.5f;
					txt[disp].SetColor(System.Drawing.Color.Gold);
					txt[disp++].SetText("Creds needed to start: "+currentLevel.goldNeeded);
					numTextStringsToDisplay=disp;
				}
				// A select can come from Return, a left click over an entry, or joystick button 3.
				// Each is latched so that a held input selects only once.
				bool selectHit=false;
				if(!(state is null))
				{
					if(state[Microsoft.DirectX.DirectInput.Key.Return])
					{
						// Return is ignored while a key binding or name entry is waiting for
						// input, so the Return that started it is not used again.
						if(!isReturnPressed & !isKeyboardSetupWasPressed & !isEnterNameWasPressed)
						{
							isReturnPressed=true;
							selectHit=true;
						}
					}
					else
					{
						// On release, a Pressed flag becomes WasPressed. Capture therefore starts
						// only after the Return that chose the entry is let go, so that key is not
						// bound or typed.
						isReturnPressed=false;
						if(isKeyboardSetupPressed)
						{
							isKeyboardSetupPressed=false;
							isKeyboardSetupWasPressed=true;
						}
						else if(isEnterNamePressed)
						{
							isEnterNamePressed=false;
							isEnterNameWasPressed=true;
						}
					}
				}
				// A click counts only while the cursor is over an entry, and not while a mouse
				// binding is being captured.
				if(mouse.buttons[0])
				{
					if(isMouseOverEntry)
					{
						if(!isButton0Pressed & !isMouseSetupWasPressed)
						{
							isButton0Pressed=true;
							selectHit=true;
						}
					}
				}
				else
				{
					isButton0Pressed=false;
					if(isMouseSetupPressed)
					{
						isMouseSetupPressed=false;
						isMouseSetupWasPressed=true;
					}
				}
				if(joystick.buttons[3])
				{
					if(!isStickOkPressed & !isJoystickSetupWasPressed)
					{
						isStickOkPressed=true;
						selectHit=true;
					}
				}
				else
				{
					isStickOkPressed=false;
					if(isJoystickSetupPressed)
					{
						isJoystickSetupPressed=false;
						isJoystickSetupWasPressed=true;
					}
				}

				// Check enter name of player
				if(currentMenu == MenuType.PlayerSelect)
				{
					// While a name is being typed, the text ends in a "_" cursor. Escape cancels
					// and restores the "New player" label.
					if(isEnterNameWasPressed)
					{
						if(!(state is null))
						{
							if(state[Microsoft.DirectX.DirectInput.Key.Escape]) // Cancel enter name
							{
								SoundHandler.PlaySound(SoundHandler.SoundType.clickSelect);
								buttons[entriesInd[nPlayerFiles]].textObject.SetText("New player");
								isEnterNameWasPressed=false;
								isNameAlreadyExists=false;
							}
							else if(state[Microsoft.DirectX.DirectInput.Key.Return]) // Start game
							{
								SoundHandler.PlaySound(SoundHandler.SoundType.clickSelect);
								// The "_" cursor is removed before the name is checked. For
								// example, "Ann_" becomes "Ann", and an empty result is ignored.
								string newName=buttons[entriesInd[nPlayerFiles]].textObject.textString;
								newName=newName.Remove(newName.Length-1);
								if(newName.Length>0)
								{
									bool nameAlreadyExists=System.IO.File.Exists(GameSetup.executablePath+"/"+GameSetup.playerPath+"/"+newName+".plr");
									if(!nameAlreadyExists)
									{
										isNameAlreadyExists=false;
										// The new player is saved at once and the main menu opens.
										// isReturnPressed is set so the Return still held is not
										// read as a selection there.
										buttons[entriesInd[nPlayerFiles]].textObject.SetText(newName+"_");
										player=new PlayerData();
										player.name=newName;
										player.CheckCurrent(levels);
										currentLevel=Level.CurrentLevel(levels,player);
										currentCoarse=Level.CurrentCoarse(levels,player);
										player.SaveToFile();
										scoreObj=new Score();
										isEnterNameWasPressed=false;
										isReturnPressed=true;
										currentEntry=0;
										PositionMouseAtEntry(parent);
										SetupMainMenu(player,levels);
									}
									else
									{
										isNameAlreadyExists=true;
									}
								}
							}
							else if(state[Microsoft.DirectX.DirectInput.Key.Back] | state[Microsoft.DirectX.DirectInput.Key.Delete]) // Delete entered letters
							{
								// Back or Delete removes the last letter together with the cursor,
								// then puts the cursor back, so "Ann_" becomes "An_". The length
								// check keeps a lone "_". The latch is cleared only when the
								// typing branch below runs again.
								string newName=buttons[entriesInd[nPlayerFiles]].textObject.textString;
								if(newName.Length > 1)
								{
									if(!isEnterDelKeyPressed)
									{
										SoundHandler.PlaySound(SoundHandler.SoundType.clickMove);
										isEnterDelKeyPressed=true;
										newName=newName.Remove(newName.Length-2);
										buttons[entriesInd[nPlayerFiles]].textObject.SetText(newName+"_");
									}
								}
								isNameAlreadyExists=false;
							}
							else if(buttons[entriesInd[nPlayerFiles]].textObject.textString.Length < 20)
							{
								// The text length of 20 includes the cursor, so at most 19 letters
								// fit. Only keys whose name is a single character are accepted,
								// one per press.
								isEnterDelKeyPressed=false;
								string keyPressedString;
								bool isKeyPressed=KeyboardHandler.IsAnyKeyPressed(out keyPressedString);
								if(isKeyPressed && keyPressedString.Length==1)
								{
									if(!isEnterNameKeyWasPressed)
									{
										SoundHandler.PlaySound(SoundHandler.SoundType.clickMove);
										isEnterNameKeyWasPressed=true;
										string newName=buttons[entriesInd[nPlayerFiles]].textObject.textString;
										newName=newName.Remove(newName.Length-1);
										buttons[entriesInd[nPlayerFiles]].textObject.SetText(newName+keyPressedString+"_");
										isNameAlreadyExists=false;
									}
								}
								else isEnterNameKeyWasPressed=false;
							}
						}
					}
				}

				// In the controller setup the capture below runs after its Escape check instead.
				if(isKeyboardSetupWasPressed & currentMenu!=MenuType.ControllerSetup)
				{
					// Keyboard entries 1 to 9 map to key slots 0 to 8, matching
					// DisplayControllerString. isReturnPressed is set so the key that finished
					// capture, if it is Return, does not also select.
					bool isPressed=KeyboardHandler.ChangeKeyToPressed((KeyboardHandler.Keys) (currentEntry-1));
					if(isPressed)
					{
						isReturnPressed=true;
						isKeyboardSetupWasPressed=false;
						SoundHandler.PlaySound(SoundHandler.SoundType.clickSelect);
						GameSetup.SaveSetup(GameSetup.setupFilename,joystick,mouse);
						SetupControllerMenu(mouse,joystick);
					}
				}
				if(currentMenu==MenuType.ControllerSetup)
				{
					// Escape cancels a pending capture on any device and leaves the existing
					// binding unchanged.
					if(isKeyboardSetupWasPressed | isJoystickSetupWasPressed | isMouseSetupWasPressed) if(!(state is null)) if(state[Microsoft.DirectX.DirectInput.Key.Escape])
					{
						SoundHandler.PlaySound(SoundHandler.SoundType.clickSelect);
						isKeyboardSetupWasPressed=false;
						isJoystickSetupWasPressed=false;
						isMouseSetupWasPressed=false;
					}
					if(isKeyboardSetupWasPressed)
					{
						bool isPressed=KeyboardHandler.ChangeKeyToPressed((KeyboardHandler.Keys) (currentEntry-1));
						if(isPressed)
						{
							isReturnPressed=true;
							isKeyboardSetupWasPressed=false;
							SoundHandler.PlaySound(SoundHandler.SoundType.clickSelect);
							GameSetup.SaveSetup(GameSetup.setupFilename,joystick,mouse);
							SetupControllerMenu(mouse,joystick);
						}
					}
					if(isMouseSetupWasPressed)
					{
						// Mouse entries 10 and 11 map to actions 0 and 1, and entries 12 to 16 map
						// to actions 4 to 8. The +2 matches the two blank rows RenderMenu leaves
						// at entry 12.
						int actionToChange=currentEntry-10;
						if(currentEntry >= 12) actionToChange+=2; // Skip present buttonstypes
						bool isPressed=mouse.ChangeButtonToPressed((MouseKeyboardHandler.Action) actionToChange);
						if(isPressed)
						{
							// The button that was just bound is marked as held, so the same click
							// is not read as a new selection.
							isButton0Pressed=true;
							isMouseSetupWasPressed=false;
							SoundHandler.PlaySound(SoundHandler.SoundType.clickSelect);
							GameSetup.SaveSetup(GameSetup.setupFilename,joystick,mouse);
							SetupControllerMenu(mouse,joystick);
						}
					}
					if(isJoystickSetupWasPressed)
					{
						// Joystick entries 17 and 18 map to actions 1 and 2, and entries 19 to 23
						// map to actions 5 to 9. The +2 matches the blank rows at entry 19.
						int actionToChange=currentEntry-17+1;
						if(currentEntry >= 19) actionToChange+=2; // Skip present buttonstypes
						bool isPressed=joystick.ChangeButtonToPressed((JoystickHandler.Action) actionToChange);
						if(isPressed)
						{
							isStickOkPressed=true;
							isJoystickSetupWasPressed=false;
							SoundHandler.PlaySound(SoundHandler.SoundType.clickSelect);
							GameSetup.SaveSetup(GameSetup.setupFilename,joystick,mouse);
							SetupControllerMenu(mouse,joystick);
						}
					}
				}
				// A blocked entry swallows any select, whatever input produced it.
				if(isBlocked[currentEntry]) selectHit=false;

				if(selectHit)
				{
					// Each branch checks currentMenu, then the focused entry. When a branch
					// changes menu, it resets currentEntry and moves the cursor before the Setup
					// call. The cursor therefore uses the rectangle of entry 0 in the menu being
					// left.
					SoundHandler.Volume(SoundHandler.SoundType.clickSelect);
					SoundHandler.PlaySound(SoundHandler.SoundType.clickSelect);
					if(currentMenu==MenuType.Start)
					{
						if(currentEntry==0)	// New game
						{
							currentEntry=0;
							PositionMouseAtEntry(parent);
							SetupMainMenu(player,levels);
						}
						if(currentEntry==1) // Options
						{
							currentEntry=0;
							PositionMouseAtEntry(parent);
							SetupSetupMenu();
						}
						if(currentEntry==2) // Exit game
						{
							isExit=true;
							isInMenu=false;
						}
					}
					else if(currentMenu==MenuType.Setup)
					{
						if(currentEntry==0)	// Core/ControllerSetup
						{
							currentEntry=0;
							PositionMouseAtEntry(parent);
							SetupControllerMenu(mouse,joystick);
						}
						if(currentEntry==1) // Audio setup
						{
							currentEntry=0;
							PositionMouseAtEntry(parent);
							SetupAudioMenu();
						}
						if(currentEntry==2) // Video setup
						{
							currentEntry=0;
							PositionMouseAtEntry(parent);
							SetupVideoMenu();
						}
						if(currentEntry==3) // Game setup
						{
							currentEntry=0;
							PositionMouseAtEntry(parent);
							SetupGameMenu();
						}
						if(currentEntry==4) // Return to previous
						{
							currentEntry=0;
							PositionMouseAtEntry(parent);
							// Back from setup returns to the pause menu if the game was paused,
							// and otherwise to the main menu.
							if(isInGameMenu)
								SetupInGameMenu();
							else
								SetupMainMenu(player,levels);
						}
					}
					else if(currentMenu==MenuType.PlayerSelect)
					{
						if(currentEntry<nPlayerFiles) // Continue as player
						{
							// Continuing as a saved player reloads the file, checks it against the
							// levels, applies its progress to the levels and starts a fresh score.
							player=new PlayerData(GameSetup.executablePath+"/"+GameSetup.playerPath+"/"+playerFileNames[currentEntry]);
							player.CheckCurrent(levels);
							currentLevel=Level.CurrentLevel(levels,player);
							currentCoarse=Level.CurrentCoarse(levels,player);
							Level.SetLevelDataFromPlayer(levels,player);
							scoreObj=new Score();
							currentEntry=0;
							PositionMouseAtEntry(parent);
							SetupMainMenu(player,levels);
						}
						else if(currentEntry==nPlayerFiles) // Create new player
						{
							// This only starts name entry: the label becomes the "_" cursor, and
							// typing is captured once Return is released.
							isEnterNamePressed=true;
							buttons[entriesInd[nPlayerFiles]].textObject.SetText("_");
						}
					}
					else if(currentMenu==MenuType.MadeChanges)
					{
						if(currentEntry==0)	// Save changes
						{
							// The setup is saved, the blanker reverses and the game exits, so the
							// new display settings take effect on the next start.
							GameSetup.SaveSetup(GameSetup.setupFilename,joystick,mouse);
							blanker.StartUnblanking(counter,1);
							isExit=true;
							isInMenu=false;
						}
						if(currentEntry==1) // Ignore changes
						{
							currentEntry=0;
							PositionMouseAtEntry(parent);
							SetupSetupMenu();
						}
					}
					else if(currentMenu==MenuType.VideoSetup)
					{
						if(currentEntry==0)	// Toggle fullscreen
						{
							GameSetup.isWantFullscreen=!GameSetup.isWantFullscreen;
							SetupVideoMenu();
						}
						if(currentEntry==1) // Increase resolution
						{
							// Steps the display-mode list and copies the resulting mode into the
							// wanted fullscreen settings. The resolution line under the buttons
							// shows it on the next render.
							DisplayModeManager.IncreaseMode();
							GameSetup.fullScreenXWanted=DisplayModeManager.CurrentDisplayWidth();
							GameSetup.fullScreenYWanted=DisplayModeManager.CurrentDisplayHeight();
							GameSetup.fullScreenRefreshRateWanted=DisplayModeManager.CurrentDisplayHz();
						}
						if(currentEntry==2) // Decrease resolution
						{
							DisplayModeManager.DecreaseMode();
							GameSetup.fullScreenXWanted=DisplayModeManager.CurrentDisplayWidth();
							GameSetup.fullScreenYWanted=DisplayModeManager.CurrentDisplayHeight();
							GameSetup.fullScreenRefreshRateWanted=DisplayModeManager.CurrentDisplayHz();
						}
						if(currentEntry==3) // Set graphicsQuality
						{
							// Quality cycles one grade at a time. A value that reaches 5 wraps to
							// Grade.Min; for example, 4 becomes 5 and then Min.
							GameSetup.computerPerformance=(GameSetup.Grade) ((int)GameSetup.computerPerformance+1);
							if(((int)GameSetup.computerPerformance) >= 5) GameSetup.computerPerformance=GameSetup.Grade.Min;
							GameSetup.SaveSetup(GameSetup.setupFilename,joystick,mouse);
							SetupVideoMenu();
						}
						if(currentEntry==4) // Display mode (windowed)
						{
							// Resets the wanted display settings to the ones now in use, so that
							// nothing needs a restart.
							GameSetup.isWantFullscreen=!GameSetup.isWindowed;
							GameSetup.fullScreenXWanted=GameSetup.fullScreenX;
							GameSetup.fullScreenYWanted=GameSetup.fullScreenY;
							GameSetup.fullScreenRefreshRateWanted=GameSetup.fullScreenRefreshRate;
							DisplayModeManager.SetCurrentToActive();
							SetupVideoMenu();
						}
						if(currentEntry==5) // Save and exit
						{

							// This is the same restart test as the banner. Settings that need a
							// restart lead to the save-and-quit prompt; otherwise the menu simply
							// returns to setup.
							if((GameSetup.isWindowed & GameSetup.isWantFullscreen) |
								(!GameSetup.isWindowed & !GameSetup.isWantFullscreen) |
								(!GameSetup.isWindowed & !DisplayModeManager.IsCurrentActive()))
							{
								// Let user save and restart or ignore
								currentEntry=0;
								PositionMouseAtEntry(parent);
								SetupMadeChanges();
							}
							else
							{
								currentEntry=0;
								PositionMouseAtEntry(parent);
								SetupSetupMenu();
							}
						}
					}
					else if(currentMenu==MenuType.AudioSetup)
					{
						if(currentEntry==0)	// Toggle music
						{
							GameSetup.isMusic=!GameSetup.isMusic;
							GameSetup.SaveSetup(GameSetup.setupFilename,joystick,mouse);
							SetupAudioMenu();
						}
						if(currentEntry==1)	// Change: music volume
						{
							// Volume goes up in steps of 10 and wraps after 100, so 90 becomes
							// 100, and 100 becomes 110 and then 0.
							GameSetup.volumeMusic+=10;
							if(GameSetup.volumeMusic > 100) GameSetup.volumeMusic=0;
							GameSetup.SaveSetup(GameSetup.setupFilename,joystick,mouse);
							SetupAudioMenu();
						}
						if(currentEntry==2)	// Change: sound fx volume
						{
							GameSetup.volumeSFX+=10;
							if(GameSetup.volumeSFX > 100) GameSetup.volumeSFX=0;
							SoundHandler.Volume(SoundHandler.SoundType.clickSelect);
							GameSetup.SaveSetup(GameSetup.setupFilename,joystick,mouse);
							SetupAudioMenu();
						}
						if(currentEntry==3) // Return to previous
						{
							currentEntry=0;
							PositionMouseAtEntry(parent);
							SetupSetupMenu();
						}
					}
					else if(currentMenu==MenuType.ControllerSetup)
					{
						if(currentEntry==0)	// Return to previous
						{
							currentEntry=0;
							PositionMouseAtEntry(parent);
							SetupSetupMenu();
						}
						if(currentEntry>=1 & currentEntry<=9)	// Keyboard controlls
						{
							// Choosing a binding only arms capture. The new key or button is read
							// on later frames, once the select input has been released.
							isKeyboardSetupPressed=true;
						}
						if(currentEntry>=10 & currentEntry<=16)	// Mouse controlls
						{
							isMouseSetupPressed=true;
						}
						if(currentEntry>=17 & currentEntry<=23)	// Joystick controlls
						{
							isJoystickSetupPressed=true;
						}
						if(currentEntry==24)	// Flip use of keyboard
						{
							// The device toggles keep at least one device on. Turning off the last
							// device turns the mouse (for the keyboard toggle) or the keyboard
							// (for the other toggles) back on. Each toggle saves and rebuilds the
							// menu so the blocking and overlays update.
							GameSetup.isUseKeyboard=!GameSetup.isUseKeyboard;
							if(!GameSetup.isUseJoystick & !GameSetup.isUseMouse & !GameSetup.isUseKeyboard)
							{
								GameSetup.isUseMouse=true;
							}
							GameSetup.SaveSetup(GameSetup.setupFilename,joystick,mouse);
							SetupControllerMenu(mouse,joystick);
						}
						if(currentEntry==25)	// Flip use of mouse
						{
							GameSetup.isUseMouse=!GameSetup.isUseMouse;
							if(!GameSetup.isUseJoystick & !GameSetup.isUseMouse & !GameSetup.isUseKeyboard)
							{
								GameSetup.isUseKeyboard=true;
							}
							GameSetup.SaveSetup(GameSetup.setupFilename,joystick,mouse);
							SetupControllerMenu(mouse,joystick);
						}
						if(currentEntry==26)	// Flip use of joystick
						{
							GameSetup.isUseJoystick=!GameSetup.isUseJoystick;
							if(!GameSetup.isUseJoystick & !GameSetup.isUseMouse & !GameSetup.isUseKeyboard)
							{
								GameSetup.isUseKeyboard=true;
							}
							// Enabling the joystick creates its device. If that fails, the
							// joystick, force feedback and menu joystick options are all switched
							// off before saving.
							if(GameSetup.isUseJoystick) 
							{
								try
								{
									joystick.Create(parent);
								}
								catch(Exception ex)
								{
									MessageBox.Show("Error while trying to create joystick-device:"+ex.Message);
									// The joystick object is kept, unused, so that the menu below
									// can still show and save its bindings.
									GameSetup.isUseJoystick=false;
									GameSetup.isUseForceFeedback=false;
									GameSetup.isUseMenuJoystick=false;
								}
							}
							GameSetup.SaveSetup(GameSetup.setupFilename,joystick,mouse);
							SetupControllerMenu(mouse,joystick);
						}
						if(currentEntry==27)	// Flip use of force feedback
						{
							GameSetup.isUseForceFeedback=!GameSetup.isUseForceFeedback;
							// Force feedback cannot stay on without the joystick. Turning it on
							// creates the device again, with the same fallback as the joystick
							// toggle.
							if(!GameSetup.isUseJoystick) GameSetup.isUseForceFeedback=false;
							if(GameSetup.isUseJoystick & GameSetup.isUseForceFeedback) 
							{
								try
								{
									joystick.Create(parent);
								}
								catch(Exception ex)
								{
									MessageBox.Show("Error while trying to create joystick-device:"+ex.Message);
									GameSetup.isUseJoystick=false;
									GameSetup.isUseForceFeedback=false;
									GameSetup.isUseMenuJoystick=false;
								}
							}
							GameSetup.SaveSetup(GameSetup.setupFilename,joystick,mouse);
							SetupControllerMenu(mouse,joystick);
						}
						if(currentEntry==28)	// Default setup
						{
							// Resets every key, mouse and joystick binding and sets mouse
							// sensitivity to Min, then saves and rebuilds the menu so the labels
							// update.
							joystick.DefaultJoystickSetup();
							mouse.DefaultMouseSetup();
							KeyboardHandler.DefaultKeySetup();
							GameSetup.mouseSensitivityLevel=GameSetup.Grade.Min;
							GameSetup.SaveSetup(GameSetup.setupFilename,joystick,mouse);
							SetupControllerMenu(mouse,joystick);
						}
						if(currentEntry==29)	// Change sensitivity of mouse
						{
							// Sensitivity cycles through the grades 0 to 4, wrapping from 4 back
							// to 0.
							int newLevel=(int) GameSetup.mouseSensitivityLevel+1;
							if(newLevel>4) newLevel=0;
							GameSetup.mouseSensitivityLevel=(GameSetup.Grade) newLevel;
							GameSetup.SaveSetup(GameSetup.setupFilename,joystick,mouse);
							SetupControllerMenu(mouse,joystick);
						}
					}
					else if(currentMenu==MenuType.GameSetup)
					{
						if(currentEntry==0)	// Show help texts
						{
							GameSetup.isShowHelpTexts=!GameSetup.isShowHelpTexts;
							GameSetup.SaveSetup(GameSetup.setupFilename,joystick,mouse);
							SetupGameMenu();
						}
						if(currentEntry==1)	// Physics mode
						{
							GameSetup.isUseRealisticPhysics=!GameSetup.isUseRealisticPhysics;
							GameSetup.SaveSetup(GameSetup.setupFilename,joystick,mouse);
							SetupGameMenu();
						}
						if(currentEntry==2)	// Return to previous
						{
							currentEntry=0;
							PositionMouseAtEntry(parent);
							SetupSetupMenu();
						}
					}
					else if(currentMenu==MenuType.Main)
					{
						if(currentEntry==0)	// Play level
						{
							// Play starts only for an available level or a start point. It begins
							// the fade, and the menu closes after the blanker finishes.
							if(currentLevel.isAvailable | currentLevel.isStartPoint)
							{
								isLeavingMenu=true;
								blanker.StartBlanking(counter,1);
							}
						}
						if(currentEntry==1)	// Change ball-type
						{
							currentEntry=0;
							PositionMouseAtEntry(parent);
							SetupBallMenu(ball,player);
						}
						if(currentEntry==2) // Coarse menu 
						{
							currentEntry=0;
							PositionMouseAtEntry(parent);
							SetupCoarseSelectMenu(ref currentLevel,levels,player);
						}
						if(currentEntry==3)	// Options
						{
							currentEntry=0;
							PositionMouseAtEntry(parent);
							SetupSetupMenu();
						}
						if(currentEntry==4)	// Quit game
						{
							isExit=true;
							isInMenu=false;
						}
					}
					else if(currentMenu==MenuType.LevelSelect)
					{
						if(currentEntry<availableLevels.Length)	// Level selected
						{
							// currentLevel was set from the focused entry earlier in this frame,
							// so the level checked here is the one being selected.
							if(currentLevel.IsAvailable(player))
							{
								isLeavingMenu=true;
								blanker.StartBlanking(counter,1);
							}
						}
						if(currentEntry==availableLevels.Length)	// Return to previous menu
						{
							currentEntry=0;
							PositionMouseAtEntry(parent);
							SetupCoarseSelectMenu(ref currentLevel,levels,player);
						}
					}
					else if(currentMenu==MenuType.CoarseSelect)
					{
						// A coarse entry sets currentCoarse before SetupLevelSelectMenu, which
						// lists that coarse's levels.
						if(currentEntry<coarseNames.Length & currentEntry>=0)
						{
							currentCoarse=coarseNames[currentEntry];
							currentEntry=0;
							PositionMouseAtEntry(parent);
							SetupLevelSelectMenu(levels,player);
						}
						if(currentEntry==coarseNames.Length)	// Return to previous menu
						{
							currentEntry=0;
							PositionMouseAtEntry(parent);
							SetupMainMenu(player,levels);
						}
					}
					else if(currentMenu==MenuType.InGame)	// Ingame menu
					{
						if(currentEntry==0)	// Return to level 
						{
							// Returning to the level closes the menu at once without a fade.
							// Return to menu fades out and sets the quit flag instead.
							isInMenu=false;
							isInGameMenu=false;
							isInGameContinueLevel=true;
							isInGameQuitLevel=false;
						}
						if(currentEntry==1)	// Adjust settings menu
						{
							currentEntry=0;
							PositionMouseAtEntry(parent);
							SetupSetupMenu();
						}
						if(currentEntry==2)	// Return to menu
						{
							isInGameMenu=false;
							isLeavingMenu=true;
							blanker.StartBlanking(counter,1);
							isInGameContinueLevel=false;
							isInGameQuitLevel=true;
						}
						if(currentEntry==3)	// Exit game
						{
							isInGameMenu=false;
							isExit=true;
							isInMenu=false;
						}
					}
					else if(currentMenu==MenuType.AfterLevelInGame)	// Ingame afterlevel menu
					{
						if(currentEntry==0)	// Continue
						{
							// Continue only closes the menu, with neither restart nor go-to-menu
							// set. Restart and Return to menu close it with their own flag.
							isInMenu=false;
						}
						if(currentEntry==1)
						{
							isInMenu=false;
							isAfterLevelRestartLvl=true;
						}
						if(currentEntry==2)	// Change ball type
						{
							currentEntry=0;
							PositionMouseAtEntry(parent);
							SetupBallMenu(ball,player);
						}
						if(currentEntry==3)	// Return to menu
						{
							isInMenu=false;
							isAfterLevelGoMenu=true;//For compability-reasons
						}
					}
					else if(currentMenu==MenuType.BallSelect)
					{
						// The focused entry number becomes the ball type. The ball is
						// reinitialised and retextured, then the menu that opened ball select is
						// rebuilt.
						ball.ballType=currentEntry;
						ball.SetInitialBallProperties();
						ball.LoadTexture(device);
						currentEntry=0;
						PositionMouseAtEntry(parent);
						if(isAfterLevelMenu)
						{
							SetupAfterLevelInGameMenu(isLevelCompletedTempArg);
						}
						else
						{
							SetupMainMenu(player,levels);
						}
					}
				}
			}

			return isInMenu;
		}
		// =====================================================================
		public static void UpMenu(Control parent,PlayerData player)
		{
			// Navigation is ignored while a binding or a name is being captured, so arrow keys can
			// be bound or typed.
			if(isKeyboardSetupWasPressed | isKeyboardSetupPressed | isMouseSetupPressed|isMouseSetupWasPressed|isJoystickSetupPressed|isJoystickSetupWasPressed|isEnterNamePressed|isEnterNameWasPressed) return;

			SoundHandler.PlaySound(SoundHandler.SoundType.clickMove);
			oldEntry=currentEntry;
			bool isBlocked=true;
			int counter=0;
			// Moves up, skipping blocked entries and wrapping from the top to the bottom. counter
			// counts wraps and stops at 10, so a menu with every entry blocked still ends, on a
			// blocked entry. For example, with 4 entries, focus on 0 and entry 3 blocked, the
			// focus moves to 3 and then settles on 2.
			while(isBlocked && counter < 10)
			{
				currentEntry--;
				if(currentEntry<0) 
				{
					counter++;
					currentEntry=entries.Length-1;
				}
				isBlocked=GameMenu.isBlocked[currentEntry];
			}
			PositionMouseAtEntry(parent);
		}
		// =====================================================================
		public static void DownMenu(Control parent,PlayerData player)
		{
			if(isKeyboardSetupWasPressed | isKeyboardSetupPressed | isMouseSetupPressed|isMouseSetupWasPressed|isJoystickSetupPressed|isJoystickSetupWasPressed|isEnterNamePressed|isEnterNameWasPressed) return;


			SoundHandler.PlaySound(SoundHandler.SoundType.clickMove);
			bool isBlocked=true;
			int counter=0;
			// This is the downward version of UpMenu. Here oldEntry is updated on every step, so
			// it ends as the entry just before the final one.
			while(isBlocked && counter < 10)
			{
				oldEntry=currentEntry;
				currentEntry++;
				if(currentEntry>entries.Length-1) 
				{
					currentEntry=0;
					counter++;
				}
				isBlocked=GameMenu.isBlocked[currentEntry];
			}
			PositionMouseAtEntry(parent);
		}
		// =====================================================================
		public static void PositionMouseAtEntry(Control parent)
		{
			// Reverses the hit-test conversion: the centre of the entry's rectangle plus the
			// window position and border. The input path can then see the cursor over that entry.
			if(GameSetup.isWindowed)
			{
				Cursor.Position=new System.Drawing.Point(xpos[currentEntry]+parent.Left+parent.Margin.Left+dx[currentEntry]/2,
									ypos[currentEntry]+parent.Top+(parent.Height - parent.ClientRectangle.Height - parent.Margin.Top)+dy[currentEntry]/2);
			}
			else
			{
				Cursor.Position=new System.Drawing.Point(xpos[currentEntry]+dx[currentEntry]/2,
									ypos[currentEntry]+dy[currentEntry]/2);
			}
		}
		// =====================================================================
		public static bool CheckForInGameMenu(Microsoft.DirectX.DirectInput.KeyboardState state,JoystickHandler joystick)
		{
			// Returns true only while Escape is held in the given keyboard state. A null state
			// returns false.
			if(state is null) return false;
			else if(state[Microsoft.DirectX.DirectInput.Key.Escape]) return true;
			else return false;
		}
		// =====================================================================
		// Enums
		public enum MenuType
		{
			/// <summary>
			/// currentMenu starts at Start, but StartMenu moves to PlayerSelect or Main, and no
			/// Setup method in this class selects Start.
			/// </summary>
			Start,
			Setup,
			Main,
			CoarseSelect,
			InGame,
			BallSelect,
			ControllerSetup,
			AudioSetup,
			VideoSetup,
			MadeChanges,
			GameSetup,
			LevelSelect,
			PlayerSelect,
			AfterLevelInGame
		}
	}
}
