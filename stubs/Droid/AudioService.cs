// Stand-in for the Android head's audio service (the sound files live in the phone head's assets,
// not in this build): prints and records each sound played and each stop.
using System;
using System.Collections.Concurrent;

namespace draratec.Droid
{
    public class AudioService : IAudio
    {
        /// <summary>
        /// "play FILE", "play FILE repeat" or "stop", in order.
        /// </summary>
        public readonly ConcurrentQueue<string> Played = new ConcurrentQueue<string>();

        public void Play(string audio, bool replay = false) => Record("play " + audio + (replay ? " repeat" : ""));

        public void Stop() => Record("stop");

        void Record(string line)
        {
            Console.WriteLine("[audio] " + line);
            Played.Enqueue(line);
        }
    }
}
