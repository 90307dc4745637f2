// Stand-in for Managed DirectX 1.1, namespace Microsoft.DirectX.DirectSound: a silent sound device.
// A SecondaryBuffer opens the WAV file it is given (and throws when it is missing, like the real one),
// keeps volume, frequency and pan, and reports Playing from Play until Stop or, when not looping, until
// the length of the sound in the file has passed.
using System;
using System.Diagnostics;
using System.IO;
using System.Windows.Forms;

namespace Microsoft.DirectX.DirectSound
{
    public enum CooperativeLevel { Normal = 1, Priority = 2 }
    [Flags] public enum BufferPlayFlags { Default = 0, Looping = 1 }

    public class Device
    {
        public void SetCooperativeLevel(Control owner, CooperativeLevel level) { }
    }

    public class BufferDescription
    {
        public bool ControlVolume { get; set; }
        public bool ControlFrequency { get; set; }
        public bool ControlPan { get; set; }
    }

    public struct BufferStatus
    {
        public bool Playing { get; internal set; }
    }

    public class Buffer : IDisposable
    {
        readonly Stopwatch played = new Stopwatch();
        readonly double seconds;
        bool isLooping;

        internal Buffer(string fileName)
        {
            // RIFF WAVE: the byte rate at offset 28, then the "data" chunk's size.
            byte[] wave = File.ReadAllBytes(fileName);
            int byteRate = wave.Length >= 32 ? BitConverter.ToInt32(wave, 28) : 0;
            for (int i = 12; i + 8 <= wave.Length; i += 8 + BitConverter.ToInt32(wave, i + 4))
                if (wave[i] == 'd' && wave[i + 1] == 'a' && wave[i + 2] == 't' && wave[i + 3] == 'a')
                {
                    seconds = byteRate > 0 ? (double)BitConverter.ToInt32(wave, i + 4) / byteRate : 0;
                    break;
                }
        }

        public int Volume { get; set; }
        public int Frequency { get; set; }
        public int Pan { get; set; }

        public BufferStatus Status => new BufferStatus { Playing = played.IsRunning && (isLooping || played.Elapsed.TotalSeconds < seconds) };

        public void SetCurrentPosition(int newPosition) { played.Reset(); }

        public void Play(int priority, BufferPlayFlags flags)
        {
            isLooping = (flags & BufferPlayFlags.Looping) != 0;
            played.Start();
        }

        public void Stop() { played.Stop(); }
        public void Dispose() { played.Stop(); }
    }

    public class SecondaryBuffer : Buffer
    {
        public SecondaryBuffer(string fileName, BufferDescription desc, Device parent) : base(fileName) { }
    }
}
