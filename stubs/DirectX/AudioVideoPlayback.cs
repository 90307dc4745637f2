// Stand-in for Managed DirectX 1.1, namespace Microsoft.DirectX.AudioVideoPlayback: a silent music player.
// Audio opens the file it is given (and throws when it is missing, like the real one), keeps its volume,
// and its play position (in seconds) advances with the clock while it plays.
using System;
using System.Diagnostics;
using System.IO;

namespace Microsoft.DirectX.AudioVideoPlayback
{
    public class Audio : IDisposable
    {
        readonly Stopwatch playing = new Stopwatch();
        double startPosition;

        public Audio(string fileName)
        {
            using (File.OpenRead(fileName)) { }
        }

        public int Volume { get; set; }

        public double CurrentPosition
        {
            get => startPosition + playing.Elapsed.TotalSeconds;
            set { startPosition = value; playing.Reset(); }
        }

        public void Play() { playing.Start(); }

        public void Stop()
        {
            playing.Reset();
            startPosition = 0;
        }

        public void Dispose() { Stop(); }
    }
}
