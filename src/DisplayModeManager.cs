/*
 * Builds a list of the default adapter's 32-bit X8R8G8B8 display modes as three parallel arrays,
 * then keeps an index into that list for choosing a full-screen mode. CheckDisplayModes must run
 * first. The Check methods pick the listed mode nearest a requested width, height and refresh
 * rate, and IncreaseMode and DecreaseMode step through the list in adapter order. The accessors
 * and CurrentToString read the arrays at currentModeIndex, and activeModeIndex is a second index
 * copied to and from it.
 */
using Microsoft.DirectX;
using Microsoft.DirectX.Direct3D;

namespace RollinCoaster
{
    public static class DisplayModeManager
    {
        /// <summary>
        /// Within this class, activeModeIndex changes only through SetActiveToCurrent, so it holds
        /// the last index copied there while currentModeIndex moves.
        /// </summary>
        public static int activeModeIndex;
        /// <summary>
        /// Count of kept modes. After CheckDisplayModes it equals each array's length, and the
        /// search loops and IncreaseMode are bounded by it.
        /// </summary>
        public static int adapterDisplayNum;
        public static int[] adapterDisplayWidth;
        public static int[] adapterDisplayHeight;
        public static int[] adapterDisplayHz;

        public static int currentModeIndex;

        public static void SetActiveToCurrent()
        {
            DisplayModeManager.activeModeIndex = DisplayModeManager.currentModeIndex;
        }

        public static void SetCurrentToActive()
        {
            DisplayModeManager.currentModeIndex = DisplayModeManager.activeModeIndex;
        }

        public static bool IsCurrentActive()
        {
            return DisplayModeManager.activeModeIndex == DisplayModeManager.currentModeIndex;
        }

        public static void CheckDisplayModes()
        {
            AdapterListCollection adapters = Manager.Adapters;
            AdapterInformation adapterDefault = adapters.Default;
            DisplayModeCollection adapterInfo = adapterDefault.SupportedDisplayModes;

            // The arrays are sized to the full mode count because the number of X8R8G8B8 modes is
            // known only after the loop. Entry i of each array describes the same mode.
            int[] iHeight = new int[adapterInfo.Count];
            int[] iWidth = new int[adapterInfo.Count];
            int[] iHz = new int[adapterInfo.Count];

            DisplayModeManager.adapterDisplayNum = 0;

            DisplayMode mode;
            for (int i = 0; i < adapterInfo.Count; i++)
            {
                // Each pass advances the collection by one and reads Current, so kept modes follow
                // the adapter's enumeration order.
                adapterInfo.MoveNext();
                mode = (DisplayMode)adapterInfo.Current;

                // Only 32-bit X8R8G8B8 modes are kept.
                if (mode.Format == Format.X8R8G8B8)
                {
                    iHeight[DisplayModeManager.adapterDisplayNum] = mode.Height;
                    iWidth[DisplayModeManager.adapterDisplayNum] = mode.Width;
                    iHz[DisplayModeManager.adapterDisplayNum] = mode.RefreshRate;
                    DisplayModeManager.adapterDisplayNum++;
                }
            }

            // The unused tail slots are cut off, so the three arrays hold the adapterDisplayNum
            // 32-bit modes, a refresh rate of 0 (the adapter's default) included.
            System.Array.Resize(ref iHeight, DisplayModeManager.adapterDisplayNum);
            System.Array.Resize(ref iWidth, DisplayModeManager.adapterDisplayNum);
            System.Array.Resize(ref iHz, DisplayModeManager.adapterDisplayNum);
            adapterDisplayHeight = iHeight;
            adapterDisplayWidth = iWidth;
            adapterDisplayHz = iHz;
        }

        public static bool CheckFullScreenResolutionIndex(int x, int y, int hz, out int ind)
        {
            ind = 0;

            if ((DisplayModeManager.adapterDisplayHz == null) | ((DisplayModeManager.adapterDisplayHeight == null)) | (DisplayModeManager.adapterDisplayHz == null))
                return false;

            if (DisplayModeManager.adapterDisplayHeight.Length == 0) return false;

            float bestscore = float.MaxValue;
            for (int i = 0; i < DisplayModeManager.adapterDisplayNum; i++)
            {
                // Each difference is divided by 1024, 768 or 75 and passed to FMath.Sq, and the
                // three results are summed. For example, a 256-pixel width gap becomes 0.25 and a
                // 15 Hz gap becomes 0.2 before FMath.Sq. The lowest sum wins, and the strict
                // comparison keeps the earliest index on a tie.
                float score = FMath.Sq((DisplayModeManager.adapterDisplayWidth[i] - x) / 1024f) +
                FMath.Sq((DisplayModeManager.adapterDisplayHeight[i] - y) / 768f) +
                FMath.Sq((DisplayModeManager.adapterDisplayHz[i] - hz) / 75f);

                if (score < bestscore)
                {
                    bestscore = score;
                    ind = i;
                }
            }

            // The chosen index is also stored as currentModeIndex. On a false return, ind is 0 and
            // currentModeIndex is left as it was.
            DisplayModeManager.currentModeIndex = ind;
            return true;
        }

        /// <summary>
        /// Runs the same search as CheckFullScreenResolutionIndex, but writes currentModeIndex
        /// inside the loop. It then overwrites x, y and hz with the chosen mode's values, so the
        /// caller gets a mode the adapter lists. On false, the arguments are unchanged.
        /// </summary>
        public static bool CheckFullScreenResolution(ref int x, ref int y, ref int hz)
        {
            if ((DisplayModeManager.adapterDisplayHz == null) | ((DisplayModeManager.adapterDisplayHeight == null)) | (DisplayModeManager.adapterDisplayHz == null))
                return false;

            if (DisplayModeManager.adapterDisplayHeight.Length == 0) return false;

            float bestscore = float.MaxValue;
            for (int i = 0; i < DisplayModeManager.adapterDisplayNum; i++)
            {
                float score = FMath.Sq((DisplayModeManager.adapterDisplayWidth[i] - x) / 1024f) +
                FMath.Sq((DisplayModeManager.adapterDisplayHeight[i] - y) / 768f) +
                FMath.Sq((DisplayModeManager.adapterDisplayHz[i] - hz) / 75f);

                if (score < bestscore)
                {
                    bestscore = score;
                    DisplayModeManager.currentModeIndex = i;
                }
            }

            x = DisplayModeManager.adapterDisplayWidth[DisplayModeManager.currentModeIndex];
            y = DisplayModeManager.adapterDisplayHeight[DisplayModeManager.currentModeIndex];
            hz = DisplayModeManager.adapterDisplayHz[DisplayModeManager.currentModeIndex];

            return true;
        }

        /// <summary>
        /// Like the three accessors below, this indexes the arrays directly, so CheckDisplayModes
        /// must have filled them and currentModeIndex must be below adapterDisplayNum.
        /// </summary>
        public static string CurrentToString()
        {
            return DisplayModeManager.adapterDisplayWidth[DisplayModeManager.currentModeIndex] + "x" +
                DisplayModeManager.adapterDisplayHeight[DisplayModeManager.currentModeIndex] + " @ " +
                DisplayModeManager.adapterDisplayHz[DisplayModeManager.currentModeIndex] + " Hz";
        }

        public static void IncreaseMode()
        {
            // With no modes the bound is -1, so the index stays put. Otherwise it stops at the
            // last kept mode.
            if (DisplayModeManager.currentModeIndex < DisplayModeManager.adapterDisplayNum - 1)
                DisplayModeManager.currentModeIndex++;
        }

        public static void DecreaseMode()
        {
            if (DisplayModeManager.currentModeIndex > 0)
                DisplayModeManager.currentModeIndex--;
        }

        public static int CurrentDisplayWidth()
        {
            return DisplayModeManager.adapterDisplayWidth[DisplayModeManager.currentModeIndex]; ;
        }

        public static int CurrentDisplayHeight()
        {
            return DisplayModeManager.adapterDisplayHeight[DisplayModeManager.currentModeIndex]; ;
        }

        public static int CurrentDisplayHz()
        {
            return DisplayModeManager.adapterDisplayHz[DisplayModeManager.currentModeIndex]; ;
        }
    }
}
