/*
 * Holds one run's result flags and award values. CurrentZero puts every field back to its starting
 * value, which includes setting levelsUnlocked to null and ballUnlocked to -1. SumCurrent then
 * derives currentTotalScore from the award fields.
 */
namespace RollinCoaster {
    #region Score
    public class Score
    {
        public bool isRecordTime, isRecordRPMmax, isRecordRPMMean, isRecordSpeedMax, isRecordSpeedMean, isLostDueToLava, isStarsCompleted, isTimeLimitCompleted, isLevelCompleted, isCurrentGoldTimeGoldAward, isCurrentCollectedGoldAward, isCurrentMiscUnlocked;
        public int goldAwardLevelCompleted, timeLeft, goldAwardBeatingTime, goldAwardCollected, numStarsCollected, currentBallsLost, currentTotalScore;
        public Level[] levelsUnlocked = null;
        /// <summary>
        /// Starts at -1, and CurrentZero restores -1, so a reset object matches a newly built one.
        /// </summary>
        public int ballUnlocked = -1;
        public void CurrentZero()
        {
            this.isRecordTime = false;
            this.isRecordRPMmax = false;
            this.isRecordRPMMean = false;
            this.isRecordSpeedMax = false;
            this.isRecordSpeedMean = false;
            this.isLevelCompleted = false;
            this.isCurrentCollectedGoldAward = false;
            this.isCurrentGoldTimeGoldAward = false;
            this.isCurrentMiscUnlocked = false;
            this.isStarsCompleted = false;
            this.isTimeLimitCompleted = false;
            this.isLostDueToLava = false;

            this.goldAwardLevelCompleted = 0;
            this.timeLeft = 0;
            this.goldAwardBeatingTime = 0;
            this.goldAwardCollected = 0;
            this.currentBallsLost = 0;
            this.currentTotalScore = 0;
            this.numStarsCollected = 0;

            this.levelsUnlocked = null;
            this.ballUnlocked = -1;
        }

        public void SumCurrent()
        {
            // Only the three gold award fields are summed; timeLeft, numStarsCollected and
            // currentBallsLost do not count. Because only this method and CurrentZero write
            // currentTotalScore, it must be called after the awards are set.
            this.currentTotalScore = this.goldAwardLevelCompleted + this.goldAwardBeatingTime + this.goldAwardCollected;
        }
    }
    #endregion
}
