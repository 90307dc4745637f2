namespace RollinCoaster {
	using System;
	using Microsoft.DirectX.Direct3D;
	using Microsoft.DirectX;
	using System.Windows.Forms;
	using System.IO;

	// A level is simply a number of track items (track points) on a certain location
	// which is the end and beginning of other levels, if more than one level is connected
	// to a level you may only choose one of those levels after you completed the other
	public class Level {
		public double rpmTmp, rpmMeanTmp, rpmMeanTimeTmp;
		public double speedTmp, speedMeanTmp, speedMeanTimeTmp;
		public float rpmMaxTmp, speedMaxTmp;
		public string recordTimeTmpString;

		public float timeHour, timeMinute;
		public string[] soundFilenames;
		public float lavaFrationStart;
		public string helpTexts;
		public int goldNeeded;

		//for power up distribution along the coaster.
		public int nPowerUpsTotal;
		public float powerUpType1Chance, powerUpType2Chance, powerUpType3Chance, powerUpType4Chance, powerUpType5Chance;
		public bool isPowerUpType1, isPowerUpType2, isPowerUpType3, isPowerUpType4, isPowerUpType5;

		//for how gold score are determined, we want weather it is direct finish
		//or collected stars + chance of power ups + gold time

		//scores and indispensible conditions for the gold score
		public int starsPickedGoldScore;
		public int starsToPickGold;
		public int nStarsTotal;
		public int starsToPick;		
		public int scoreGoldTime;
		public float awardTimeEachLap;

		public string name;
		public int buttonIndexNumber;
		public int coarseNumber;
		public string coasterFilename;
		public float worldXSize = 8000;
		public float worldZSize = 8000;
		public float worldHeight = 900;
		public bool isRandom; // the Level should be generated at startup
		public string groundFilename;
		public int indexNum; // num to identify level
		public int arrayIndexNum; // num to identify level
		public Vector3 worldPos; // worldposition for menu display
		public Level[] leadsToLevels; // levels that lead from this level
		public int[] leadsToIndexNum; // indexNum of leading levels when saving/loading the level
		public Level[] comesFromLevels; // levels that come from from from this level
		public int[] comesFromIndexNum; // indexNum of from levels when saving/loading the level

		public bool isStartPoint;
		public int laps;
		public bool isAvailable; // determines what levels are clickable (cannot be reached when not available)
		public bool isCompleted;
		public bool isTried;
		public int victoryNum; // how many victory points are needed to complete this level (usually equal to the golden time bonus and achievement items)
		public bool isHidden; // wether the level title should be rendered

		public int unLocksBallType; // type of newly unlocked ball
		public int unLocksGenericUnlock;

		public bool isCountDown;
		public float timerStart = 0;	//life timer for level
		public float timeToBeatGold; //time till lost level or granular gold criteria

		/// <summary>
		/// Decides which of the checks in CheckForVictoryLost end the level.
		/// </summary>
		public victoryTypes victoryType = victoryTypes.Finish;
		public enum victoryTypes {
			Finish,	// track needs to be completed
			AllConditionsFinish,	// time and achievements complete and track completed
			AllConditionsDirect  // time and achievements complete the track does not need to be finished
		}

		public int scoreCompleted; // score that results from completing this level

		public bool isLapsCounted;
		public int lapCount = 0;


		// generation of the random names
		public Level() {
			// A new Random is created per instance, so levels built in quick succession can get
			// the same name and indexNum.
			Random random = new Random();

			string[] prefix = { "Fast", "High", "Low", "Wide", "Wet", "Icy", "Old", "New" };
			string[] infix = { "", "", "", "", "", "", "mega", "super", "extra" };
			string[] postfix = { "coaster", "road", "track", "path" };
			name = prefix[random.Next(prefix.Length)] + " " + infix[random.Next(infix.Length)] + postfix[random.Next(postfix.Length)];
			// indexNum is random from 1 to 99999 and is never checked for duplicates;
			// LevelFromIndexNum returns only the first match.
			indexNum = random.Next(1, 100000);
			worldPos = new Vector3(128.0f, 50.0f, 128.0f);
			leadsToLevels = new Level[0];
			leadsToIndexNum = new int[0];
			comesFromLevels = new Level[0];
			comesFromIndexNum = new int[0];
			isStartPoint = true;
			isAvailable = true;
			isCompleted = false;
			isTried = false;
			victoryNum = 0;
			unLocksBallType = -1;
			isHidden = false;
			victoryType = victoryTypes.Finish;

			isRandom = false;
			coasterFilename = "";
			groundFilename = "map3.png";
			worldXSize = 5000.0f;
			worldZSize = 5000.0f;
			worldHeight = 500;
			unLocksGenericUnlock = -1;
		}

		// checks if this level is available for playing
		public bool IsAvailable(PlayerData player) {
			// A level is playable if it is flagged available, is a start point, or the player has
			// at least goldNeeded gold; any one of the three is enough.
			if(isAvailable || isStartPoint || player.totalGold >= goldNeeded) return true;
			else return false;
		}

		// filters unavailable levels from an array of levels
		public static Level[] AvailableLevels(Level[] levels, PlayerData player) {
			int nAvailable = 0;
			foreach(Level level in levels) {
				// Unlike IsAvailable, only gold is compared here; isAvailable and isStartPoint are
				// ignored. Two passes: the first counts matches so the result array is sized
				// exactly.
				if(level.goldNeeded <= player.totalGold) nAvailable++;
			}
			Level[] availableLevels = new Level[nAvailable];
			int ii = 0;
			foreach(Level level in levels) {
				if(level.goldNeeded <= player.totalGold) availableLevels[ii++] = level;
			}

			return availableLevels;
		}
		// filters hidden levels from an array of levels
		public static Level[] VisibleLevels(Level[] levels, PlayerData player) {
			int nVisible = 0;
			foreach(Level level in levels) {
				// A level is listed if it is not hidden, or if it is hidden but the player already
				// has enough gold for it.
				if(level.goldNeeded <= player.totalGold || !level.isHidden) nVisible++;
			}
			Level[] visibleLevels = new Level[nVisible];
			int ii = 0;
			foreach(Level level in levels) {
				if(level.goldNeeded <= player.totalGold || !level.isHidden) visibleLevels[ii++] = level;
			}
			return visibleLevels;
		}

		// takes an array of levels and the name of a coarse and returns an array of levels of that coarse
		public static Level[] GetLevelsOnCoarse(Level[] levels, string coarseName, PlayerData player) {
			int nCoarse = 0;
			Level[] tmpCoarse = new Level[levels.Length];
			foreach(Level level in levels) {
				// Coarses are matched by level name, so all levels sharing a name form one coarse.
				if(level.name == coarseName) {
					tmpCoarse[nCoarse++] = level;
				}
			}
			Level[] coarse = new Level[nCoarse];
			for(int ii = 0; ii < nCoarse; ii++) {
				coarse[ii] = tmpCoarse[ii];
			}
			return coarse;
		}
		// returns an array of Coarses from an array of levels
		public static string[] GetAllCoarses(Level[] levels, PlayerData player, out int[] buttonIndexNumbers, out bool[] isAvailable, out int[] goldNeeded) {
			int nLevels = 0;
			// Fixed scratch size: more than 100 distinct names overflows these arrays.
			string[] levelNames = new string[100];
			int[] masteryNums = new int[100];
			int[] tmpGoldNeeded = new int[100];
			bool[] tmpIsAvailable = new bool[100];
			foreach(Level level in levels) {
				if(nLevels == 0) {
					levelNames[nLevels] = level.name;
					masteryNums[nLevels] = level.buttonIndexNumber;
					tmpGoldNeeded[nLevels] = level.goldNeeded;
					tmpIsAvailable[nLevels] = level.IsAvailable(player);
					nLevels++;
				}
				else {
					bool levelExists = false;
					for(int ii = 0; ii < nLevels; ii++) {
						if(levelNames[ii] == level.name) {
							levelExists = true;
							// Repeated names merge into one entry: available if any level with
							// that name is, needing the lowest goldNeeded among them, while
							// keeping the button index of the first one met.
							tmpIsAvailable[ii] = level.IsAvailable(player) || tmpIsAvailable[ii];
							if(level.goldNeeded < tmpGoldNeeded[ii]) tmpGoldNeeded[ii] = level.goldNeeded;
						}
					}
					if(!levelExists) {
						levelNames[nLevels] = level.name;
						masteryNums[nLevels] = level.buttonIndexNumber;
						tmpGoldNeeded[nLevels] = level.goldNeeded;
						tmpIsAvailable[nLevels] = level.IsAvailable(player);
						nLevels++;
					}
				}
			}
			buttonIndexNumbers = new int[nLevels];
			string[] result = new string[nLevels];
			isAvailable = new bool[nLevels];
			goldNeeded = new int[nLevels];
			for(int ii = 0; ii < nLevels; ii++) {
				buttonIndexNumbers[ii] = masteryNums[ii];
				result[ii] = levelNames[ii];
				goldNeeded[ii] = tmpGoldNeeded[ii];
				isAvailable[ii] = tmpIsAvailable[ii];
			}
			return result;
		}

		// creates a coaster object for every level in an array and recreates the according coaster file
		// this is usefull if the program crashed during the coaster editing process and resulted in a broken coaster file
		public static void LoadAndSaveAllCoasters(Level[] lvls) {
			foreach(Level level in lvls) {
				Coaster coaster = new Coaster();
				// The same path is read and then rewritten, so the file is regenerated in place in
				// Coaster's current format.
				coaster.LoadFromFile(GameSetup.executablePath + "/" + GameSetup.coasterPath + "/" + level.coasterFilename);
				coaster.SaveToFile(GameSetup.executablePath + "/" + GameSetup.coasterPath + "/" + level.coasterFilename);
			}
		}

		// creates a level array from an rollin coaster level data file
		public static Level[] LoadLevelsFromFile(string filename) {
			Level[] lvls = null;

			FileStream fileStream = null;
			try {
				fileStream = new FileStream(GameSetup.executablePath + "/" + GameSetup.coasterPath + "/" + filename, FileMode.Open, FileAccess.Read);
			}
			catch(Exception e) {
				MessageBox.Show("Unable to read coaster.\n" + e.Message);
				return null;
			}
			BinaryReader reader = new BinaryReader(fileStream);

			try {
				// Record layout: an Int32 count, then per level a fixed field order that must
				// match SaveLevelsToFile exactly; adding, removing or reordering a field on one
				// side shifts every later read and breaks existing files.
				int nLevels = reader.ReadInt32();
				lvls = new Level[nLevels];
				for(int ii = 0; ii < nLevels; ii++) {
					lvls[ii] = new Level();
					lvls[ii].arrayIndexNum = ii;
					lvls[ii].name = reader.ReadString();
					lvls[ii].indexNum = reader.ReadInt32();
					// The stored position overwrites the loop index set above; SaveLevelsToFile
					// writes the array position here, so a file written by it reads back the same
					// value.
					lvls[ii].arrayIndexNum = reader.ReadInt32();
					lvls[ii].worldPos = CommonTasks.Vec3FromBinary(reader);
					lvls[ii].leadsToIndexNum = CommonTasks.IntArrayFromBinary(reader);
					lvls[ii].comesFromIndexNum = CommonTasks.IntArrayFromBinary(reader);
					lvls[ii].isStartPoint = reader.ReadBoolean();
					lvls[ii].isAvailable = reader.ReadBoolean();
					lvls[ii].isCompleted = reader.ReadBoolean();
					lvls[ii].isCountDown = reader.ReadBoolean();
					lvls[ii].isTried = reader.ReadBoolean();
					lvls[ii].victoryNum = reader.ReadInt32();
					lvls[ii].unLocksBallType = reader.ReadInt32();
					lvls[ii].isHidden = reader.ReadBoolean();
					lvls[ii].victoryType = (Level.victoryTypes)reader.ReadInt32();
					lvls[ii].isRandom = reader.ReadBoolean();
					lvls[ii].coasterFilename = reader.ReadString();
					lvls[ii].groundFilename = reader.ReadString();
					lvls[ii].worldXSize = reader.ReadSingle();
					lvls[ii].worldZSize = reader.ReadSingle();
					lvls[ii].worldHeight = reader.ReadSingle();
					lvls[ii].timerStart = reader.ReadSingle();
					lvls[ii].timeToBeatGold = reader.ReadSingle();
					lvls[ii].scoreCompleted = reader.ReadInt32();
					lvls[ii].unLocksGenericUnlock = reader.ReadInt32();
					lvls[ii].buttonIndexNumber = reader.ReadInt32();
					lvls[ii].coarseNumber = reader.ReadInt32();
					lvls[ii].laps = reader.ReadInt32();
					lvls[ii].awardTimeEachLap = reader.ReadSingle();
					lvls[ii].scoreGoldTime = reader.ReadInt32();
					lvls[ii].starsToPick = reader.ReadInt32();
					lvls[ii].nStarsTotal = reader.ReadInt32();
					lvls[ii].isPowerUpType1 = reader.ReadBoolean();
					lvls[ii].isPowerUpType2 = reader.ReadBoolean();
					lvls[ii].isPowerUpType3 = reader.ReadBoolean();
					lvls[ii].isPowerUpType4 = reader.ReadBoolean();
					lvls[ii].isPowerUpType5 = reader.ReadBoolean();
					lvls[ii].powerUpType1Chance = reader.ReadSingle();
					lvls[ii].powerUpType2Chance = reader.ReadSingle();
					lvls[ii].powerUpType3Chance = reader.ReadSingle();
					lvls[ii].powerUpType4Chance = reader.ReadSingle();
					lvls[ii].powerUpType5Chance = reader.ReadSingle();
					lvls[ii].nPowerUpsTotal = reader.ReadInt32();
					lvls[ii].starsToPickGold = reader.ReadInt32();
					lvls[ii].starsPickedGoldScore = reader.ReadInt32();
					lvls[ii].goldNeeded = reader.ReadInt32();
					lvls[ii].helpTexts = reader.ReadString();

					lvls[ii].lavaFrationStart = reader.ReadSingle();
					lvls[ii].soundFilenames = CommonTasks.StringArrayFromBinary(reader);

					lvls[ii].timeHour = reader.ReadSingle();
					lvls[ii].timeMinute = reader.ReadSingle();					
				}
			}
			catch(EndOfStreamException e) {
				MessageBox.Show("Unable to read file: " + e.Source);
				reader.Close();
				fileStream.Close();
				return null;
			}

			// Links are resolved only after every record is read, because a level can point to one
			// stored later in the file; an indexNum with no match leaves a null entry in
			// leadsToLevels or comesFromLevels.
			for(int ii = 0; ii < lvls.Length; ii++) {
				lvls[ii].leadsToLevels = new Level[lvls[ii].leadsToIndexNum.Length];
				lvls[ii].comesFromLevels = new Level[lvls[ii].comesFromIndexNum.Length];
				for(int jj = 0; jj < lvls[ii].leadsToIndexNum.Length; jj++) {
					lvls[ii].leadsToLevels[jj] = LevelFromIndexNum(lvls, lvls[ii].leadsToIndexNum[jj]);
				}
				for(int jj = 0; jj < lvls[ii].comesFromLevels.Length; jj++) {
					lvls[ii].comesFromLevels[jj] = LevelFromIndexNum(lvls, lvls[ii].comesFromIndexNum[jj]);
				}
			}

			reader.Close();
			fileStream.Close();
			return lvls;
		}

		// saves the level data to an rollin coaster level file
		public static void SaveLevelsToFile(Level[] levels, string filename, bool isAddPath) {
			FileStream fileStream;
			if(isAddPath) filename = GameSetup.executablePath + "/" + GameSetup.coasterPath + "/" + filename;
			// The old file is deleted before the new one is created; if creating then fails, the
			// previous data is already gone.
			if(System.IO.File.Exists(filename)) {
				System.IO.File.Delete(filename);
			}
			try {
				fileStream = new FileStream(filename, FileMode.CreateNew);
			}
			catch(Exception e) {
				MessageBox.Show("Error while trying to create file: " + e.Message + "\nUnable to save coaster");
				return;
			}
			BinaryWriter binWriter = new BinaryWriter(fileStream);
			try {
				binWriter.Write(levels.Length);
				for(int ii = 0; ii < levels.Length; ii++) {
					binWriter.Write(levels[ii].name);
					binWriter.Write(levels[ii].indexNum);
					binWriter.Write(ii);
					CommonTasks.WriteToBinary(levels[ii].worldPos, binWriter);
					CommonTasks.WriteToBinary(levels[ii].leadsToIndexNum, binWriter);
					CommonTasks.WriteToBinary(levels[ii].comesFromIndexNum, binWriter);
					binWriter.Write(levels[ii].isStartPoint);
					binWriter.Write(levels[ii].isAvailable);
					binWriter.Write(levels[ii].isCompleted);
					binWriter.Write(levels[ii].isCountDown);
					binWriter.Write(levels[ii].isTried);
					binWriter.Write(levels[ii].victoryNum);
					binWriter.Write(levels[ii].unLocksBallType);
					binWriter.Write(levels[ii].isHidden);
					binWriter.Write((int)levels[ii].victoryType);
					binWriter.Write(levels[ii].isRandom);
					binWriter.Write(levels[ii].coasterFilename);
					binWriter.Write(levels[ii].groundFilename);
					binWriter.Write(levels[ii].worldXSize);
					binWriter.Write(levels[ii].worldZSize);
					binWriter.Write(levels[ii].worldHeight);
					binWriter.Write(levels[ii].timerStart);
					binWriter.Write(levels[ii].timeToBeatGold);
					binWriter.Write(levels[ii].scoreCompleted);
					binWriter.Write(levels[ii].unLocksGenericUnlock);
					binWriter.Write(levels[ii].buttonIndexNumber);
					binWriter.Write(levels[ii].coarseNumber);
					binWriter.Write(levels[ii].laps);
					binWriter.Write(levels[ii].awardTimeEachLap);
					binWriter.Write(levels[ii].scoreGoldTime);
					binWriter.Write(levels[ii].starsToPick);
					binWriter.Write(levels[ii].nStarsTotal);
					binWriter.Write(levels[ii].isPowerUpType1);
					binWriter.Write(levels[ii].isPowerUpType2);
					binWriter.Write(levels[ii].isPowerUpType3);
					binWriter.Write(levels[ii].isPowerUpType4);
					binWriter.Write(levels[ii].isPowerUpType5);
					binWriter.Write(levels[ii].powerUpType1Chance);
					binWriter.Write(levels[ii].powerUpType2Chance);
					binWriter.Write(levels[ii].powerUpType3Chance);
					binWriter.Write(levels[ii].powerUpType4Chance);
					binWriter.Write(levels[ii].powerUpType5Chance);
					binWriter.Write(levels[ii].nPowerUpsTotal);
					binWriter.Write(levels[ii].starsToPickGold);
					binWriter.Write(levels[ii].starsPickedGoldScore);
					binWriter.Write(levels[ii].goldNeeded);
					// A null help text is replaced on the level object itself, so saving changes
					// the in-memory data; an empty one is written as a single space without
					// changing the object.
					if(levels[ii].helpTexts == null) levels[ii].helpTexts = " ";
					if(levels[ii].helpTexts.Length == 0)
						binWriter.Write(" ");
					else
						binWriter.Write(levels[ii].helpTexts);
					binWriter.Write(levels[ii].lavaFrationStart);
					CommonTasks.WriteToBinary(levels[ii].soundFilenames, binWriter);
					binWriter.Write(levels[ii].timeHour);
					binWriter.Write(levels[ii].timeMinute);
				}

				binWriter.Close();
				fileStream.Close();
			}
			catch(Exception e) {
				MessageBox.Show("Unable to save file: " + e.Source);
				binWriter.Close();
				fileStream.Close();
			}
		}

		// a compiled collection of sample levels to test the game if no coastes are available
		public static Level[] SampleLevels(Random rand) {
			string[] prefix = { "Fast", "High", "Low", "Wide", "Wet", "Icy", "Old", "New" };
			string[] infix = { "", "", "", "", "", "", "mega", "super", "extra" };
			string[] postfix = { "coaster", "road", "track", "path" };

			Level[] lvls = new Level[10];
			float worldScale = 125.0f;
			// Starts at angle 0; each level then steps two tenths of a full turn, with a radius
			// shrinking by 2.5, placing the levels around the map centre at 128,128.
			float worldAngle = FMath.PI * 2 / lvls.Length * 0;
			for(int ii = 0; ii < lvls.Length; ii++) {
				lvls[ii] = new Level();
				lvls[ii].arrayIndexNum = ii;
				lvls[ii].coasterFilename = "l" + ii.ToString() + "c1.coaster";
				lvls[ii].scoreCompleted = 2000 + ii * 100;
				lvls[ii].name = prefix[rand.Next(prefix.Length)] + " " + infix[rand.Next(infix.Length)] + postfix[rand.Next(postfix.Length)];
				Vector3 sampleLevPos = new Vector3(worldScale * FMath.Cos(worldAngle) + 128.0f, 0, worldScale * FMath.Sin(worldAngle) + 128.0f);
				worldAngle += FMath.PI * 2 / lvls.Length * 2;
				worldScale -= 2.5f;
				sampleLevPos.Y = 0;
				lvls[ii].worldPos = sampleLevPos;
				if(rand.NextDouble() < 0.5) {
					lvls[ii].isCountDown = true;
					// Countdown levels get a time limit of 3 × nSegments − index, but never less
					// than nSegments; the others get a gold time of 2 × nSegments − index with the
					// same floor.
					lvls[ii].timerStart = Math.Max(RandomCoasterData.nSegments, RandomCoasterData.nSegments * 3 - ii);
				}
				else
					lvls[ii].timeToBeatGold = Math.Max(RandomCoasterData.nSegments, RandomCoasterData.nSegments * 2 - ii);
				lvls[ii].isStartPoint = false;
				lvls[ii].isAvailable = false;
				lvls[ii].indexNum = rand.Next(1, 100000);
			}
			// With 10 levels and a step of 10, only the first level becomes a start point.
			for(int ii = 0; ii < lvls.Length - 1; ii += 10) {
				lvls[ii].isStartPoint = true;
			}
			int currLastType = 1;
			// Levels 2 and 7 unlock ball types 1 and 2, stopping once all ball types are used.
			for(int ii = 2; ii < lvls.Length; ii += 5) {
				if(currLastType < PlayerBall.ballTypes.Length) {
					lvls[ii].unLocksBallType = currLastType;
					currLastType++;
				}
			}
			// Chains the levels one after another, setting both the object links and the indexNum
			// lists so the chain survives a save and load.
			for(int ii = 0; ii < lvls.Length - 1; ii++) {
				lvls[ii].leadsToLevels = new Level[1];
				lvls[ii].leadsToLevels[0] = lvls[ii + 1];
				lvls[ii].leadsToIndexNum = new int[1];
				lvls[ii].leadsToIndexNum[0] = lvls[ii + 1].indexNum;

				lvls[ii + 1].comesFromLevels = new Level[1];
				lvls[ii + 1].comesFromLevels[0] = lvls[ii];
				lvls[ii + 1].comesFromIndexNum = new int[1];
				lvls[ii + 1].comesFromIndexNum[0] = lvls[ii].indexNum;
			}
			return lvls;
		}

		// places the levels at(on top of) the ground
		public static Level[] PlaceLevelsAtGround(Level[] levels, GroundMap groundMap) {
			for(int ii = 0; ii < levels.Length; ii++) {
				// Levels sit 3 units above the ground but never lower than 1 unit above the water.
				levels[ii].worldPos.Y = Math.Max(GameSetup.waterHeight + 1.0f, groundMap.Height(levels[ii].worldPos.X, levels[ii].worldPos.Z) + 3.0f);
			}
			return levels;
		}

		// generate a free random level from the random level creator
		public static Level RandomLevel() {
			Level lev = new Level();
			lev.name = "Free random level";
			// indexNum -1 keeps this level apart from file levels, whose numbers are drawn from 1
			// to 99999.
			lev.indexNum = -1;
			lev.worldPos = new Vector3(0, 0, 0);
			lev.leadsToLevels = new Level[0];
			lev.comesFromLevels = new Level[0];
			lev.isStartPoint = true;
			lev.isAvailable = true;
			lev.isCompleted = false;
			lev.isTried = false;
			lev.victoryNum = 1;
			lev.isHidden = false;
			lev.victoryType = victoryTypes.Finish;
			lev.unLocksBallType = -1;

			lev.coarseNumber = 0;
			lev.buttonIndexNumber = 6;
			lev.isRandom = true;
			lev.groundFilename = "map3.png";
			lev.worldXSize = 5000.0f;
			lev.worldZSize = 5000.0f;
			lev.worldHeight = 500;

			lev.isCountDown = false;
			lev.timerStart = 0;
			
			return lev;
		}

		// checks if one of the victory conditions or lost conditions are met
		public bool CheckForVictoryLost(PlayerBall ball, Coaster coaster, Counter counter, Random random, Score scoreObj, ref bool isLostLevel) {
			// Time-limit status is reset to true every call and cleared only by the countdown loss
			// below.
			scoreObj.isTimeLimitCompleted = true;
			bool isLapsCompleted = true;
			if(laps > 1) { //need to drive laps count	times
				// A lap is armed once the ball reaches one of the last four segments, and counted
				// only when it is next seen on the surface in the first half of the track; the
				// two-step check stops a lap from counting twice while the ball stays near the
				// end.
				if(ball.ride.segmentNum >= coaster.nSegments - 4 && !isLapsCounted) {
					isLapsCounted = true;
				}
				if(ball.ride.segmentNum < coaster.nSegments / 2 && isLapsCounted && ball.ride.isOnSurface) {
					ball.ride.lastSegmentNumVisited = ball.ride.segmentNum;
					lapCount++;
					ball.rollinProp.isTimeAwarded = true;
					ball.rollinProp.levelTime += awardTimeEachLap;
					counter.AddPickUpMessage("Lap " + lapCount.ToString() + " completed", new ColorValue(1.0f, 1.0f, 0.0f), random);
					counter.AddPickUpMessage("+" + awardTimeEachLap.ToString("N0") + " secs", new ColorValue(0.0f, 1.0f, 0.0f), random);
					isLapsCounted = false;
				}
				// The first run through the track is not counted by lapCount, so with laps = 3 two
				// counted wrap-arounds are enough.
				isLapsCompleted = lapCount >= laps - 1;
			}
			// The finish is reached inside the second-to-last segment once the ball is at least
			// halfway along its Z cells, e.g. closestZ 5 of nZ 10.
			bool victoryCelebration = ball.ride.IsInSegmentAABB(coaster.nSegments - 2) && ball.ride.closestZ >= coaster.segments[ball.ride.segmentNum].nZ / 2;

			//collected all stars, stars completed status
			bool isStarsCompleted = (scoreObj.numStarsCollected >= starsToPick);
			scoreObj.isStarsCompleted = isStarsCompleted;

			// With Finish, reaching the end without enough stars loses the level instead of
			// waiting, unlike AllConditionsFinish, which keeps checking.
			if(victoryType == victoryTypes.Finish) {
				if(victoryCelebration && isLapsCompleted) {
					if(isStarsCompleted) {
						// A lap that was armed but not yet counted when the finish is hit is added
						// here, so the displayed count includes the final lap.
						if(isLapsCounted) lapCount++;
						return true;
					}
					else {
						isLostLevel = true;
						return false;
					}
				}
			}
			else if(victoryType == victoryTypes.AllConditionsFinish) {
				if(victoryCelebration && isLapsCompleted && isStarsCompleted) {
					if(isLapsCounted) lapCount++;
					return true;
				}
			}
			else if(victoryType == victoryTypes.AllConditionsDirect) {
				if(isLapsCompleted && isStarsCompleted) {
					if(isLapsCounted) lapCount++;
					return true;
				}
			}

			// The time-out is checked only after the victory checks, so a finish on the same frame
			// as the timer going below zero still wins.
			if(ball.rollinProp.levelTime < 0 && isCountDown) {
				scoreObj.isTimeLimitCompleted = false;
				scoreObj.isLevelCompleted = false;
				isLostLevel = true;
				return false;
			}
			else
				return false;
		}

		// checks if a level is the curently played level according to the next or prev button in the menu
		public bool IsCurrent(PlayerData player) {
			if(player.currentLevelIndex == indexNum) return true;
			else return false;
		}
		// returns the anviable level that is supossed to be played next acording to the menu
		public static Level CurrentLevel(Level[] levels, PlayerData player) {
			foreach(Level level in levels) {
				if(level.IsCurrent(player)) return level;
			}
			return null;
		}
		// uses the plarer savegame data to set what part of the game the player has progressed
		public static void SetLevelDataFromPlayer(Level[] levels, PlayerData player) {
			int[] levelIndexNums = player.levelsCompleted;
			foreach(int levelIndex in levelIndexNums) {
				Level tmpLevel = LevelFromIndexNum(levels, levelIndex);
				if(tmpLevel == null) continue;
				tmpLevel.isCompleted = true;
				tmpLevel.isAvailable = true;
				foreach(Level lev in tmpLevel.leadsToLevels) {
					if(lev != null) lev.isAvailable = true;
				}
			}
			levelIndexNums = player.levelsTried;
			foreach(int levelIndex in levelIndexNums) {
				Level tmpLevel = LevelFromIndexNum(levels, levelIndex);
				if(tmpLevel != null) tmpLevel.isTried = true;
			}
		}
		// returns the Level object of an levelArray with the specified index number
		public static Level LevelFromIndexNum(Level[] levels, int indexNum) {
			foreach(Level level in levels) {
				if(level.indexNum == indexNum) return level;
			}
			return null;
		}
		// checks if the specified index number exists in the levelArray
		public bool IsIn(Level[] levels) {
			if(levels == null) return false;
			foreach(Level level in levels) {
				if(level.indexNum == indexNum) return true;
			}
			return false;
		}
		// returns a next level if the epty array of leadsTo levels is not empty and returns this if the array is empty
		public Level ChoseNextLevel(int totalGold) {
			// Returns the first linked level the player can afford and marks it available; if none
			// qualifies this level is returned unchanged, and with no links this level itself is
			// marked available.
			Level retLevel = this;
			if(leadsToLevels != null)
				if(leadsToLevels.Length > 0) {
					for(int ii = 0; ii < leadsToLevels.Length; ii++) {
						if(leadsToLevels[ii] != null) {
							if(leadsToLevels[ii].goldNeeded <= totalGold) {
								retLevel = leadsToLevels[ii];
								retLevel.isAvailable = true;
								return retLevel;
							}
						}
					}
					return this;
				}
			retLevel.isAvailable = true;
			return retLevel;
		}
		// similarly but the other way
		public Level ChosePrevLevel() {
			Level retLevel = this;
			if(comesFromLevels != null)
				if(comesFromLevels.Length > 0) {
					// The last visible predecessor in the array wins, not the first.
					for(int ii = 0; ii < comesFromLevels.Length; ii++) {
						if(comesFromLevels[ii] != null && !comesFromLevels[ii].isHidden) {
							retLevel = comesFromLevels[ii];
						}
					}
				}
			return retLevel;
		}

		// converts the level coordinates of the level to map coordinates of the gui map
		public Vector3 Level2Map(Vector3 levelCoord) {
			Vector3 nwCornerWorldCoords = worldPos;
			// The level covers a square of 255 / worldMapSizeFactor map units centred on worldPos;
			// this moves to its north-west corner.
			nwCornerWorldCoords.X = nwCornerWorldCoords.X - 255 / GameSetup.worldMapSizeFactor / 2.0f;
			nwCornerWorldCoords.Z = nwCornerWorldCoords.Z - 255 / GameSetup.worldMapSizeFactor / 2.0f;
			// Level X and Z are scaled from the world size to that square; height is scaled from
			// the world height to worldMapHeight.
			return new Vector3() {
				X = (nwCornerWorldCoords.X + levelCoord.X / worldXSize * 255 / GameSetup.worldMapSizeFactor),
				Z = (nwCornerWorldCoords.Z + levelCoord.Z / worldZSize * 255 / GameSetup.worldMapSizeFactor),
				Y = levelCoord.Y / GameSetup.GetWorldHeight(worldXSize) * GameSetup.worldMapHeight
			};
		}
		// converts the map coordinates of the gui map to level coordinates of the level
		public Vector3 Map2Level(Vector3 mapCoord) {
			Vector3 retVec = new Vector3();
			Vector3 nwCornerWorldCoords = worldPos;
			nwCornerWorldCoords.X = nwCornerWorldCoords.X - 255 / GameSetup.worldMapSizeFactor / 2.0f;
			nwCornerWorldCoords.Z = nwCornerWorldCoords.Z - 255 / GameSetup.worldMapSizeFactor / 2.0f;
			// Exact inverse of Level2Map; both must change together.
			retVec.X = (mapCoord.X - nwCornerWorldCoords.X) * worldXSize / 255 * GameSetup.worldMapSizeFactor;
			retVec.Z = (mapCoord.Z - nwCornerWorldCoords.Z) * worldZSize / 255 * GameSetup.worldMapSizeFactor;
			retVec.Y = mapCoord.Y * GameSetup.GetWorldHeight(worldXSize) / GameSetup.worldMapHeight;
			return retVec;
		}


		// returns the name of the current coarse, equals name of current level except for RaceLevels
		public static string CurrentCoarse(Level[] levels, PlayerData player) {
			foreach(Level level in levels) {
				if(player.currentCoarse == level.name && level.name != "Race")
					return level.name;
			}
			// Falls back to "Laguna" when the player's coarse matches no level or is "Race".
			return "Laguna";
		}

		// same thing but for the private attributes of a level
		public string CurrentCoarse(PlayerData player) {
			// Race levels take the coarse from the player's data rather than from their own name.
			if(name != "Race")
				return name;
			else
				return player.currentCoarse;
		}

		public bool CheckForEscapeIslandEvent(PlayerBall ball, Coaster coaster, LavaMap lava, Counter counter) {
			// Fires only on one specific level, and only before the first lava-raise event, when
			// the ball is in segment 90.
			if(indexNum == 87804 && lava.lavaRaiseEventNr == 0) {
				if(ball.ride.segmentNum == 90) {
					return true;
				}
			}
			return false;
		}
		public void UpdateMeans(PlayerBall ball, float DT) {
			// Angular speed divided by π and scaled by 0.3 to give the rpm value.
			rpmTmp = ball.move.angularVel.Length() / Math.PI * 0.3;
			// Time-weighted running mean: each sample counts in proportion to DT. rpmMeanTimeTmp
			// and speedMeanTimeTmp are never increased here, so the accumulated weight depends on
			// the caller.
			rpmMeanTmp = (rpmMeanTmp * rpmMeanTimeTmp + rpmTmp * DT) / (rpmMeanTimeTmp + DT);
			if(rpmTmp > rpmMaxTmp) rpmMaxTmp = (float)rpmTmp;

			speedTmp = ball.move.speed.Length();
			speedMeanTmp = (speedMeanTmp * speedMeanTimeTmp + speedTmp * DT) / (speedMeanTimeTmp + DT);
			if(speedTmp > speedMaxTmp) speedMaxTmp = (float)speedTmp;
		}
	}
}
