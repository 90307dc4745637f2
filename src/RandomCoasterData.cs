/*
 * Holds shared settings read when building a random coaster track: grid counts, segment count,
 * start point, radii, height limits, descent and railing risk.
 */
using Microsoft.DirectX;

namespace RollinCoaster
{
    public static class RandomCoasterData
    {
        public static int nX = 24;
        public static int nZ = 7;
        public static int nSegments = 120;
        /// <summary>
        /// Vector3 is a struct, so the start position is copied once when the class is first used
        /// and later changes to GameSetup.startPosition are not seen here.
        /// </summary>
        public static Microsoft.DirectX.Vector3 startPosition=GameSetup.startPosition;
        public static float centerPointRadius = 1200.0f;
        public static float radiusIncreasePerSegment = 0.0f;
        public static float rad0 = 40.0f;
        public static float radAngle0 = FMath.PI *0.4f;

        public static float maxTilt=0.1f;
        public static bool isFollowGround=true;
        public static bool isUseCenterPoint=false;
        public static int numPerTurn = 120;
        public static float maxHeight = 250.0f;
        public static float minHeight = 170.0f;
        public static float descentPerSegment = 20f;
        public static float missingRailingRisk = 0.01f;
        public static float smoothFactor = 1.0f;
        /// <summary>
        /// Computed once from the initial values: 7 * 120 * 2 = 1680. Changing nZ or nSegments
        /// later does not update it.
        /// </summary>
        public static int maxNz = nZ * nSegments*2;
        public static int minNz = 3;
        public static float heightAboveGround=35f;
    }

}
