// Stand-in for the platform media playback that FormsVideoLibrary's VideoPlayer drives (on Android
// the VideoView/MediaPlayer behind its renderer). There is no screen or speaker: it prints what it
// was asked to play, pause or stop.
using System;

namespace FormsVideoLibrary.Platform
{
    public static class VideoPlayback
    {
        public static void Play(string source) => Console.WriteLine("[media] playing: " + source);

        public static void Pause(string source) => Console.WriteLine("[media] paused: " + source);

        public static void Stop(string source) => Console.WriteLine("[media] stopped: " + source);
    }
}
