/*
 * Holds one player's saved progress and per-level records, and reads and writes them as a
 * versioned binary file. The file constructor and SaveToFile use the same field order under
 * version 1002, so any added field must be added to both in the same place. Level progress is kept
 * as arrays of level index numbers, and records are kept as parallel arrays searched by index
 * number, where element i of each array belongs to the same level. The record checks compare a
 * run's results with the stored ones, update the stored ones when improved, and return display
 * strings for the end screen. The static victory tables and end-screen fields are shared by all
 * players.
 */
using System;
using System.IO;
using System.Windows.Forms;
using Microsoft.DirectX.Direct3D;
namespace RollinCoaster {
	public class PlayerData {
		public string currentCoarse;
		public int totalGold;
		public string name;
		public int currentLevelIndex;
		/// <summary>
		/// Parallel to levelsRecordTime: entry i gives the level whose best time is
		/// levelsRecordTime[i].
		/// </summary>
		public int[] levelsTimed;
		public float[] levelsRecordTime;
		/// <summary>
		/// Parallel to statRpmMax, statRpmMeanHighest, statSpeedMax and statSpeedMeanHighest, in
		/// the same way as levelsTimed.
		/// </summary>
		public int[] levelsStated;
		public float[] statRpmMax;
		public float[] statRpmMeanHighest;
		public float[] statSpeedMax;
		public float[] statSpeedMeanHighest;
		public float rpmMaxPlayer;
		public float rpmMeanPlayer;
		public float speedMaxPlayer;
		public float speedMeanPlayer;
		public int[] statRailingHitsLeast;
		public int[] statLostBallsLeast;
		public int[] levelsCompleted;
		public int[] levelsGoldTimeAwarded;
		public int[] levelsGoldStarAwarded;
		public int[] levelsTried;
		public int[] victories;
		public bool[] unLocks;
		public bool[] isBallTypeUnlocked;
		/// <summary>
		/// Index-aligned with victoryFilenames and victoryIcons; a victory number is an index into
		/// these arrays.
		/// </summary>
		public static string[] victoryNames = new string[] { "first level completed","completed a random level" };
		public static Texture[] victoryIcons;
		public static string[] victoryFilenames = new string[] { "medal0.png", "random0.png" };
		public static string currentEndScreenString = "";
		public static string currentBallUnlockedString = "";
		public static Texture currentEndScreenIcon;

		/// <summary>
		/// Set after a load attempt: true when the file was missing, had another version, or could
		/// not be read completely.
		/// </summary>
		public bool isError;

		public PlayerData(string filename) {
			FileStream fs;
			try {
				// Only a missing file is caught here; other open errors reach the caller.
				fs = new FileStream(filename, FileMode.Open, FileAccess.Read);
			} catch (FileNotFoundException e) {
				MessageBox.Show("File not found. Unable to read player.\n" + e.Message);
				isError = true;
				return;
			}

			BinaryReader r = new BinaryReader(fs);
			try {
				// The version must be exactly 1002, the value SaveToFile writes; any other file is
				// rejected without reading further.
				int version = r.ReadInt32();
				if (version != 1002) {
					//Unknown version
					isError = true;
					r.Close();
					fs.Close();
					return;
				}

				name = r.ReadString();
				totalGold = r.ReadInt32();
				currentLevelIndex = r.ReadInt32();
				levelsCompleted = CommonTasks.IntArrayFromBinary(r);
				levelsGoldStarAwarded = CommonTasks.IntArrayFromBinary(r);
				levelsGoldTimeAwarded = CommonTasks.IntArrayFromBinary(r);
				levelsTried = CommonTasks.IntArrayFromBinary(r);
				victories = CommonTasks.IntArrayFromBinary(r);
				isBallTypeUnlocked = CommonTasks.BoolArrayFromBinary(r);
				unLocks = CommonTasks.BoolArrayFromBinary(r);
				currentCoarse = r.ReadString();
				levelsTimed = CommonTasks.IntArrayFromBinary(r);
				levelsRecordTime = CommonTasks.FloatArrayFromBinary(r);
				levelsStated = CommonTasks.IntArrayFromBinary(r);
				statLostBallsLeast = CommonTasks.IntArrayFromBinary(r);
				statRailingHitsLeast = CommonTasks.IntArrayFromBinary(r);
				statRpmMax = CommonTasks.FloatArrayFromBinary(r);
				statRpmMeanHighest = CommonTasks.FloatArrayFromBinary(r);
				statSpeedMax = CommonTasks.FloatArrayFromBinary(r);
				statSpeedMeanHighest = CommonTasks.FloatArrayFromBinary(r);
				rpmMaxPlayer = r.ReadSingle();
				rpmMeanPlayer = r.ReadSingle();
				speedMaxPlayer = r.ReadSingle();
				speedMeanPlayer = r.ReadSingle();
			} catch (EndOfStreamException) {
				// When reading fails partway, fields read before the failure keep their loaded
				// values.
				isError = true;
				r.Close();
				fs.Close();
				return;
			} catch (Exception) {
				isError = true;
				r.Close();
				fs.Close();
				return;
			}

			r.Close();
			fs.Close();

			isError = false;
		}

		public PlayerData() {
			totalGold = 0;
			name = "Player1";
			currentLevelIndex = 0;
			// A new player starts with empty progress arrays, 20 ball-type slots and 100 unlock
			// slots, all false. The stat arrays stay null until a record check or a save fills
			// them.
			levelsCompleted = new int[0];

			levelsGoldStarAwarded = new int[0];
			levelsGoldTimeAwarded = new int[0];
			levelsTimed = new int[0];
			levelsRecordTime = new float[0];
			levelsTried = new int[0];
			victories = new int[0];

			isBallTypeUnlocked = new bool[20];
			unLocks = new bool[100];
			currentCoarse = "Laguna";

		}
		/// <summary>
		/// Finds the level's index number in levelsTimed and formats the matching time. A level
		/// with no stored time, or no timing data at all, gets the "-:--:--" placeholder.
		/// </summary>
		public string RecordTimeString(Level level) {
			string str = "-:--:--";

			if (levelsTimed == null)
				return str;
			if (levelsTimed.Length == 0)
				return str;

			bool found = false;
			int idx = 0;
			for (int i = 0; i < levelsTimed.Length; i++) {
				if (levelsTimed[i] == level.indexNum) {
					found = true;
					idx = i;
					break;
				}
			}

			if (found) {
				str = CommonTasks.MinuteSecHundrethString(levelsRecordTime[idx]);
				return str;
			}

			return str;
		}

		/// <summary>
		/// Lower times are better, and an equal time is not a record. The method returns true and
		/// stores the time when the time beats the old record or when the level had no time before;
		/// in the latter case oldRecord stays 0. For example, a stored 62.5 s with a new 61.0 s
		/// returns true and stores 61.0.
		/// </summary>
		public bool CheckLevelTotalTimeForRecord(Level level,float totalTime,out float oldRecord,out string oldRecordTimeString,out string newRecordTimeString) {
			oldRecord = 0;
			newRecordTimeString = CommonTasks.MinuteSecHundrethString(totalTime);
			oldRecordTimeString = "-:--:--";

			if (levelsTimed == null) {
				// The two parallel arrays are reset together so that they stay the same length.
				levelsTimed = new int[0];
				levelsRecordTime = new float[0];
			}

			if (levelsTimed.Length == 0) {
				levelsTimed = new int[1];
				levelsTimed[0] = level.indexNum;

				levelsRecordTime = new float[1];
				levelsRecordTime[0] = totalTime;

				return true;
			}

			bool found = false;
			int idx = 0;
			for (int i = 0; i < levelsTimed.Length; i++) {
				if (levelsTimed[i] == level.indexNum) {
					found = true;
					idx = i;
					break;
				}
			}

			if (found) {
				oldRecord = levelsRecordTime[idx];
				oldRecordTimeString = CommonTasks.MinuteSecHundrethString(levelsRecordTime[idx]);

				//a new record
				if (totalTime < levelsRecordTime[idx]) {
					levelsRecordTime[idx] = totalTime;

					return true;
				} else {
					return false;
				}
			} else {
				// Both arrays grow by one with the old entries copied across, and the new level is
				// appended at the end.
				int[] newLevelsTimed = new int[levelsTimed.Length + 1];
				float[] newLevelsRecordTime = new float[levelsRecordTime.Length + 1];

				for (int i = 0; i < levelsTimed.Length; i++) {
					newLevelsTimed[i] = levelsTimed[i];
					newLevelsRecordTime[i] = levelsRecordTime[i];
				}

				newLevelsTimed[levelsTimed.Length] = level.indexNum;
				newLevelsRecordTime[levelsTimed.Length] = totalTime;
				levelsTimed = newLevelsTimed;
				levelsRecordTime = newLevelsRecordTime;

				return true;
			}

		}
		/// <summary>
		/// Must run before AddVictory, which reads victoryIcons by victory number.
		/// </summary>
		public static void InitVictories(Device device) {
			victoryIcons = new Texture[victoryFilenames.Length];
			for (int i = 0; i < victoryFilenames.Length; i++) {
				victoryIcons[i] = CommonTasks.LoadTexture(device, GameSetup.artPath + "/" + victoryFilenames[i]);
			}
		}

		public bool SaveToFile() {
			// The file name is the player's name plus ".plr" in the player folder next to the
			// executable.
			bool success = SaveToFile(GameSetup.executablePath + "/" + GameSetup.playerPath + "/" + name + ".plr");
			return success;
		}

		public bool SaveToFile(string filename) {
			// Any existing file is deleted first because FileMode.CreateNew refuses to open an
			// existing file.
			if (File.Exists(filename)) {
				File.Delete(filename);
			}
			FileStream fs;
			try {
				fs = new FileStream(filename, FileMode.CreateNew);
			} catch (Exception) {
				return false;
			}

			// Null arrays become empty arrays so that every field in the layout is written and the
			// loader finds them in order.
			if (levelsTimed == null) levelsTimed = new int[0];
			if (levelsStated == null) levelsStated = new int[0];
			if (statLostBallsLeast == null) statLostBallsLeast = new int[0];
			if (statRailingHitsLeast == null) statRailingHitsLeast = new int[0];
			if (levelsRecordTime == null) levelsRecordTime = new float[0];
			if (statRpmMax == null) statRpmMax = new float[0];
			if (statRpmMeanHighest == null) statRpmMeanHighest = new float[0];
			if (statSpeedMax == null) statSpeedMax = new float[0];
			if (statSpeedMeanHighest == null) statSpeedMeanHighest = new float[0];

			BinaryWriter w = new BinaryWriter(fs);
			try {
				// The order of these writes must match the read order in the file constructor
				// exactly.
				w.Write(1002); //Version

				//player stuff
				w.Write(name);
				w.Write(totalGold);
				w.Write(currentLevelIndex);
				CommonTasks.WriteToBinary(levelsCompleted, w);
				CommonTasks.WriteToBinary(levelsGoldStarAwarded, w);
				CommonTasks.WriteToBinary(levelsGoldTimeAwarded, w);
				CommonTasks.WriteToBinary(levelsTried, w);
				CommonTasks.WriteToBinary(victories, w);
				CommonTasks.WriteToBinary(isBallTypeUnlocked, w);
				CommonTasks.WriteToBinary(unLocks, w);
				w.Write(currentCoarse);
				CommonTasks.WriteToBinary(levelsTimed, w);
				CommonTasks.WriteToBinary(levelsRecordTime, w);
				CommonTasks.WriteToBinary(levelsStated, w);
				CommonTasks.WriteToBinary(statLostBallsLeast, w);
				CommonTasks.WriteToBinary(statRailingHitsLeast, w);
				CommonTasks.WriteToBinary(statRpmMax, w);
				CommonTasks.WriteToBinary(statRpmMeanHighest, w);
				CommonTasks.WriteToBinary(statSpeedMax, w);
				CommonTasks.WriteToBinary(statSpeedMeanHighest, w);
				w.Write(rpmMaxPlayer);
				w.Write(rpmMeanPlayer);
				w.Write(speedMaxPlayer);
				w.Write(speedMeanPlayer);
			} catch (Exception) {
				w.Close();
				fs.Close();
				return false;
			}
			w.Close();
			fs.Close();

			return true;
		}

		public void CheckCurrent(Level[] levels) {
			// When a current level is found, only its name is stored. Otherwise the first level
			// marked as a start point supplies both index and name.
			Level lvl = Level.CurrentLevel(levels, this);
			if (lvl != null) {
				currentCoarse = lvl.name;
			} else //no current level
			{
				foreach (Level currentLevel in levels) {
					if (currentLevel.isStartPoint) {
						currentLevelIndex = currentLevel.indexNum;
						currentCoarse = currentLevel.name;
						return;
					}
				}
				// If no level is a start point, only the index falls back to the first level and
				// the name is left unchanged. This path needs a non-empty levels array.
				currentLevelIndex = levels[0].indexNum;//safest
			}

		}

		/// <summary>
		/// The victory is added only if not already present. The shared end-screen text and icon
		/// are set for a newly earned victory and cleared for a repeat, so victoryNum must be a
		/// valid index into victoryNames and victoryIcons.
		/// </summary>
		public void AddVictory(int victoryNum) {
			bool added;
			victories = CommonTasks.AddUniqueToArray(victories, victoryNum, out added);
			if (added) {
				currentEndScreenString = "You recieved " + victoryNames[victoryNum] + " medal";
				currentEndScreenIcon = victoryIcons[victoryNum];
			} else {
				currentEndScreenString = "";
				currentEndScreenIcon = null;
			}
		}

		public bool IsLevelCompleted(Level level) {
			bool completed;
			int idx;
			// Membership test on level index numbers; the found position is not used.
			completed = CommonTasks.IsIn(levelsCompleted, level.indexNum, out idx);
			return completed;

		}

		public bool IsLevelGoldStarsAwarded(Level level) {

			bool awarded;
			int idx;
			awarded = CommonTasks.IsIn(levelsGoldStarAwarded, level.indexNum, out idx);
			return awarded;
		}

		public bool IsLevelGoldTimeAwarded(Level level) {

			bool awarded;
			int idx;
			awarded = CommonTasks.IsIn(levelsGoldTimeAwarded, level.indexNum, out idx);
			return awarded;
		}

		public void LevelCompleted(Level currentLevel) {
			bool already;
			// Duplicates are not added, so calling this again for the same level leaves the array
			// unchanged.
			levelsCompleted = CommonTasks.AddUniqueToArray(levelsCompleted, currentLevel.indexNum, out already);
		}

		public void LevelTried(Level currentLevel) {
			bool already;
			levelsTried = CommonTasks.AddUniqueToArray(levelsTried, currentLevel.indexNum, out already);
		}

		public void LevelGoldStarsCompleted(Level currentLevel) {
			bool already;
			levelsGoldStarAwarded = CommonTasks.AddUniqueToArray(levelsGoldStarAwarded, currentLevel.indexNum, out already);
		}

		public void LevelGoldTimeCompleted(Level currentLevel) {
			bool already;
			levelsGoldTimeAwarded = CommonTasks.AddUniqueToArray(levelsGoldTimeAwarded, currentLevel.indexNum, out already);
		}

		/// <summary>
		/// Higher values are better for all four stats, and each is compared on its own, strictly
		/// greater. RPM values are shown multiplied by 10: a stored 4.2 shows as "42.0", and a new
		/// 4.5 as "45.0", which counts as a record. The return value is true if any of the four
		/// stats is a record.
		/// </summary>
		internal bool CheckLevelRPMForRecord(Level level, float rpmMax, float rpmMean,float speedMax,float speedMean,
			out string oldRpmMaxString, out string newRpmMaxString,
			out string oldRpmMeanString, out string newRpmMeanString,
			out string oldSpeedMaxString, out string newSpeedMaxString,
			out string oldSpeedMeanString, out string newSpeedMeanString,
			out bool isRecordRpmMax, out bool isRecordRpmMean,
			out bool isRecordSpeedMax, out bool isRecordSpeedMean) {
			isRecordRpmMax = false;
			isRecordRpmMean = false;
			isRecordSpeedMean = false;
			isRecordSpeedMax = false;
			newRpmMaxString = (rpmMax * 10).ToString("N1");
			oldRpmMaxString = "---";
			newRpmMeanString = (rpmMean * 10).ToString("N1");
			oldRpmMeanString = "---";
			newSpeedMaxString = speedMax.ToString("N1");
			oldSpeedMaxString = "---";
			newSpeedMeanString = speedMean.ToString("N1");
			oldSpeedMeanString = "---";
			// All five stat arrays are parallel, so they are reset together.
			if (levelsStated == null) {
				levelsStated = new int[0];
				statRpmMax = new float[0];
				statRpmMeanHighest = new float[0];
				statSpeedMax = new float[0];
				statSpeedMeanHighest = new float[0];
			}
			// This tests levelsTimed, not levelsStated. When no level has a stored time, the stat
			// arrays are replaced by a single entry for this level and every stat counts as a
			// record.
			if (levelsTimed.Length == 0) {
				//this data will be saved with levels time
				levelsStated = new int[1];
				levelsStated[0] = level.indexNum;
				statRpmMax = new float[1];
				statRpmMax[0] = rpmMax;
				statRpmMeanHighest = new float[1];
				statRpmMeanHighest[0] = rpmMean;
				statSpeedMax = new float[1];
				statSpeedMax[0] = speedMax;
				statSpeedMeanHighest = new float[1];
				statSpeedMeanHighest[0] = speedMean;
				isRecordRpmMax = true;
				isRecordRpmMean = true;
				isRecordSpeedMean = true;
				isRecordSpeedMax = true;
				return true;
			}

			bool found = false;
			int idx = 0;
			for (int i = 0; i < levelsStated.Length; i++) {
				if (levelsStated[i] == level.indexNum) {
					found = true;
					idx = i;
					break;
				}
			}

			if (found) {
				// Each old display string is taken from the stored value before that value is
				// overwritten.
				float oldRpmMax = statRpmMax[idx];
				oldRpmMaxString = (oldRpmMax * 10).ToString("N1");
				if (rpmMax > statRpmMax[idx]) {
					isRecordRpmMax = true;
					statRpmMax[idx] = rpmMax;
				}

				float oldRpmMean = statRpmMeanHighest[idx];
				oldRpmMeanString = (oldRpmMean * 10).ToString("N1");
				if (rpmMean > statRpmMeanHighest[idx]) {
					isRecordRpmMean = true;
					statRpmMeanHighest[idx] = rpmMean;
				}
				float oldSpeedMax = statSpeedMax[idx];
				oldSpeedMaxString = oldSpeedMax.ToString("N1");
				if (speedMax > statSpeedMax[idx]) {
					isRecordSpeedMax = true;
					statSpeedMax[idx] = speedMax;
				}

				float oldSpeedMean = statSpeedMeanHighest[idx];
				oldSpeedMeanString = oldSpeedMean.ToString("N1");
				if (speedMean > statSpeedMeanHighest[idx]) {
					isRecordSpeedMean = true;
					statSpeedMeanHighest[idx] = speedMean;
				}

				if (isRecordRpmMax | isRecordRpmMean | isRecordSpeedMax | isRecordSpeedMean)
					return true;
				else
					return false;


			} else {
				//need to add new level id
				int[] newLevelsStated = new int[levelsStated.Length + 1];
				// All five parallel arrays grow by one and the new level is appended. A level seen
				// for the first time counts as a record in every stat.
				float[] newStatRpmMax = new float[statRpmMax.Length + 1];
				float[] newStatRpmMeanHighest = new float[statRpmMeanHighest.Length + 1];
				float[] newStatSpeedMax = new float[statSpeedMax.Length + 1];
				float[] newStatSpeedMeanHighest = new float[statSpeedMeanHighest.Length + 1];
				for (int i = 0; i < levelsStated.Length; i++) {
					newLevelsStated[i] = levelsStated[i];
					newStatRpmMax[i] = statRpmMax[i];
					newStatRpmMeanHighest[i] = statRpmMeanHighest[i];
					newStatSpeedMax[i] = statSpeedMax[i];
					newStatSpeedMeanHighest[i] = statSpeedMeanHighest[i];
				}

				newLevelsStated[levelsStated.Length] = level.indexNum;
				newStatRpmMax[levelsStated.Length] = rpmMax;
				newStatRpmMeanHighest[levelsStated.Length] = rpmMean;
				newStatSpeedMax[levelsStated.Length] = speedMax;
				newStatSpeedMeanHighest[levelsStated.Length] = speedMean;
				levelsStated = newLevelsStated;
				statRpmMax = newStatRpmMax;
				statRpmMeanHighest = newStatRpmMeanHighest;
				statSpeedMax = newStatSpeedMax;
				statSpeedMeanHighest = newStatSpeedMeanHighest;
				isRecordRpmMax = true;
				isRecordRpmMean = true;
				isRecordSpeedMean = true;
				isRecordSpeedMax = true;
				return true;
			}
		}
	}
}
