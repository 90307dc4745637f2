/*
 * Keeps one DirectSound secondary buffer per SoundType in shared static arrays, loads WAV files
 * into them and lets the game play, loop, fade, pan and retune each one by enum index. Init must
 * run first, because it allocates the arrays and the device that every other method uses. Each
 * later call turns the SoundType into an array index and returns at once when that slot holds no
 * buffer. Volumes are DirectSound attenuations in hundredths of a decibel, from 0 down to -10000.
 */
using System;
using Microsoft.DirectX;
using Microsoft.DirectX.DirectSound;
using System.Windows.Forms;


namespace RollinCoaster
{
	/// <summary>
	/// Loading of sounds from WAV files, and playing back.
	/// </summary>
    public static class SoundHandler
    {
        /// <summary>
        /// Sizes both arrays and the StopAll loop, so it must equal the 24 members of SoundType,
        /// whose int values index the arrays.
        /// </summary>
        public static int numSounds = 24;

        public static Device device = null;
        public static SecondaryBuffer[] buffers = null;
        /// <summary>
        /// The game's own playing flag for each slot. It is set on play or fade-up and cleared by
        /// Stop, StopAll, or a fade or volume that reaches -10000. IsPlaying combines it with the
        /// buffer's real status.
        /// </summary>
        public static bool[] isPlaying;


        /// <summary>
        /// Initialize all sounds.
        /// </summary>
        public static void Init(Control parent)
        {
            // The arrays are allocated only on the first call, so a second Init keeps loaded
            // buffers but still replaces the device.
            if (buffers == null)
            {
                buffers = new SecondaryBuffer[numSounds];
                isPlaying = new bool[numSounds];
                for (int i = 0; i < numSounds; i++)
                {
                    buffers[i] = null;
                    isPlaying[i] = false;
                }
            }

            // create device attached to the main window
            try
            {
                // If construction throws, the message box is shown and device keeps its earlier
                // value, null on first use, which then reaches LoadSound.
                device = new Device();
                device.SetCooperativeLevel(parent, CooperativeLevel.Priority);
            }
            catch (Exception ee)
            {
                MessageBox.Show("Could not initilize sound device: " + ee.Message);
            }
        }


        public enum SoundType
        {
            snow,
            marbleRoll,
            speedWind,
            bounce,
            bounceRailing,
            scrape,
            sliding,
            clickSelect,
            clickMove,
            win,
            scoreCount,
            yeah,
            splashLarge,
            splashSmall,
            rollingInWater,
            underwaterAmbient,
            revving,
            energyUp,
            starpickUp,
            failed,
            rumble1,
            heartbeat,
            explosion,
            creak
        };


        /// <summary>
        /// Load audio from a WAV file
        /// </summary>
        public static void LoadSound(string filename, SoundType soundType)
        {
            int sType = (int)soundType;
            // The old buffer is disposed and the slot cleared first, so a failed load leaves the
            // slot null rather than stale.
            if (buffers[sType] != null) buffers[sType].Dispose();
            buffers[sType] = null;
            BufferDescription desc = new BufferDescription();
            // These flags enable the Volume, Frequency and Pan properties that the fade, SetFreq
            // and SetBalance methods later write.
            desc.ControlVolume = true;
            desc.ControlFrequency = true;
            desc.ControlPan = true;
            try
            {
                // The path joins GameSetup.executablePath, GameSetup.audioPath and the file name
                // with "/" separators.
                buffers[sType] = new SecondaryBuffer(GameSetup.executablePath + "/" + GameSetup.audioPath + "/" + filename, desc, device);
            }
            catch (Exception ee)
            {
                MessageBox.Show("Error loading sound: " + ee.Message);
            }
        }


        /// <summary>
        /// Play a sound once from the start
        /// </summary>
        public static void PlaySound(SoundType soundType)
        {
            int sType = (int)soundType;
            if (buffers[sType] == null) return;
            // Default flags, without Looping, play the buffer once to its end.
            BufferPlayFlags flags = new BufferPlayFlags();
            try
            {
                // Rewinding makes a repeat call restart the sound instead of continuing from where
                // it was.
                buffers[sType].SetCurrentPosition(0);
                buffers[sType].Play(0, flags);
            }
            catch { }
            // This runs even when Play threw, since the empty catch swallows the error.
            isPlaying[sType] = true;
        }


        public static void PlayLoopingSound(SoundType soundType)
        {
            int sType = (int)soundType;
            if (buffers[sType] == null) return;
            BufferPlayFlags flags = BufferPlayFlags.Looping;
            // The loop starts at full attenuation, so callers must raise it with FadeUp or Volume
            // to hear it.
            Silent(soundType);
            buffers[sType].Play(0, flags);
            isPlaying[sType] = true;
        }



        public static void SetFreq(SoundType soundType, int f)
        {
            int sType = (int)soundType;
            if (buffers[sType] == null) return;
            // Clamps to the 100 to 200000 Hz range that DirectSound accepts for buffer frequency.
            if (f < 100) f = 100;
            if (f > 200000) f = 200000;
            buffers[sType].Frequency = f;
        }


        public static void Silent(SoundType soundType)
        {
            int sType = (int)soundType;
            if (buffers[sType] == null) return;
            buffers[sType].Volume = -10000;
        }


        public static void FadeAway(SoundType soundType, float dt)
        {
            int sType = (int)soundType;
            if (buffers[sType] == null) return;
            // Lowers attenuation by 10000 per second of dt. For example, dt 0.05 drops by 500, so
            // a sound at 0 reaches the floor after 20 calls. The buffer is not stopped, only
            // marked as not playing.
            int v = buffers[sType].Volume - (int)(10000 * dt);
            if (v < -10000)
            {
                v = -10000;
                isPlaying[sType] = false;
            }
            buffers[sType].Volume = v;
        }


        public static void FadeAway(SoundType soundType, float dt, float perSec)
        {
            int sType = (int)soundType;
            if (buffers[sType] == null) return;
            // Same as the other overload, but perSec sets the rate. For example, perSec 2000 and
            // dt 0.1 lower the volume by 200.
            int v = buffers[sType].Volume - (int)(perSec * dt);
            if (v < -10000)
            {
                v = -10000;
                isPlaying[sType] = false;
            }
            buffers[sType].Volume = v;
        }


        public static void FadeUp(SoundType soundType, int toVolume, float dt)
        {
            int sType = (int)soundType;
            if (buffers[sType] == null) return;
            // The ceiling scales toVolume by volumeSFX as a percentage and maps it to attenuation
            // as -10^((100 - p)/25). For example, p 100 gives -1, p 50 gives -100, and p 0 gives
            // -10000.
            int max = -(int)(FMath.Pow(10, (100f - toVolume * (GameSetup.volumeSFX * 0.01f)) / 25f));
            // Rises 50000 per second, so dt 0.02 adds 1000 until the ceiling is reached.
            int v = buffers[sType].Volume + (int)(50000f * dt);
            if (v > max) v = max;
            if (v < -10000) v = -10000;
            buffers[sType].Volume = v;
            isPlaying[sType] = true;
        }


        public static void Volume(SoundType soundType)
        {
            int sType = (int)soundType;
            if (buffers[sType] == null) return;
            // Sets the level from volumeSFX alone, 500 below the plain curve. For example,
            // volumeSFX 100 gives -1 - 500 = -501, and 50 gives -100 - 500 = -600.
            int v = -(int)(FMath.Pow(10, (100f - GameSetup.volumeSFX) / 25f));
            v -= 500;
            if (v < -10000) v = -10000;
            buffers[sType].Volume = v;
        }


        public static void SetBalance(SoundType soundType, float balance)
        {
            int sType = (int)soundType;
            if (buffers[sType] == null) return;
            if (balance > 1f) balance = 1f;
            if (balance < -1f) balance = -1f;
            // Maps -1 to 1 onto DirectSound pan -10000 (full left) to 10000 (full right). For
            // example, 0.5 gives 5000.
            buffers[sType].Pan = (int)(balance * 10000f);
        }


        public static void Volume(SoundType soundType, float volume)
        {
            int sType = (int)soundType;
            if (buffers[sType] == null) return;
            // Uses the same curve as FadeUp's ceiling, applied at once instead of gradually.
            int v = -(int)(FMath.Pow(10, (100f - volume * (GameSetup.volumeSFX * 0.01f)) / 25f));
            // Holds the level at -1 at most, and treats a result at the floor as stopped.
            if (v > -1) v = -1;
            if (v < -10000)
            {
                v = -10000;
                isPlaying[sType] = false;
            }
            buffers[sType].Volume = v;
        }


        /// <summary>
        /// Halt playback of a sound
        /// </summary>
        public static void Stop(SoundType soundType)
        {
            int sType = (int)soundType;
            if (buffers[sType] == null) return;
            // Stop does not rewind; PlaySound resets the position itself, and PlayLoopingSound
            // resumes from the current position.
            buffers[sType].Stop();
            isPlaying[sType] = false;
        }


        /// <summary>
        /// Halt playback of all sound
        /// </summary>
        public static void StopAll()
        {
            // Empty slots are skipped. The arrays must exist, so Init must have run.
            for (int i = 0; i < numSounds; i++)
            {
                if (buffers[i] != null)
                {
                    buffers[i].Stop();
                    isPlaying[i] = false;
                }
            }
        }


        public static bool IsPlaying(SoundType soundType)
        {
            int sType = (int)soundType;
            if (buffers[sType] == null) return false;
            // A faded-out buffer can still be running in hardware, so both the buffer status and
            // the flag must be true.
            return buffers[sType].Status.Playing & isPlaying[sType];
        }


        /// <summary>
        /// Load all audio at once
        /// </summary>
        public static void LoadAllSounds()
        {
            // No file is loaded for SoundType.win here, so that slot stays null and every method
            // returns early for it.
            LoadSound("snow3.wav", SoundType.snow);
            LoadSound("rollin1_2.wav", SoundType.marbleRoll);
            LoadSound("wind4.wav", SoundType.speedWind);
            LoadSound("bounce3.wav", SoundType.bounce);
            LoadSound("scrape1.wav", SoundType.scrape);
            LoadSound("bounce_railing1.wav", SoundType.bounceRailing);
            LoadSound("sliding2.wav", SoundType.sliding);
            LoadSound("click1.wav", SoundType.clickSelect);
            LoadSound("click2.wav", SoundType.clickMove);
            LoadSound("tjingkling.wav", SoundType.scoreCount);
            LoadSound("yeah1.wav", SoundType.yeah);
            LoadSound("splash1.wav", SoundType.splashLarge);
            LoadSound("splash2.wav", SoundType.splashSmall);
            LoadSound("rollingwater2.wav", SoundType.rollingInWater);
            LoadSound("underwater3.wav", SoundType.underwaterAmbient);
            LoadSound("rev2.wav", SoundType.revving);
            LoadSound("energypickup4.wav", SoundType.energyUp);
            LoadSound("starpickup3.wav", SoundType.starpickUp);
            LoadSound("failure4.wav", SoundType.failed);
            LoadSound("eruption5.wav", SoundType.rumble1);
            LoadSound("heart1.wav", SoundType.heartbeat);
            LoadSound("explosion2.wav", SoundType.explosion);
            LoadSound("creak2.wav", SoundType.creak);
        }
    }
}
