/*
 * Drives playback through the static VideoPlayback calls, passing the source's string form, and
 * keeps its own Status. Its visible content is only a label that Show refreshes after every
 * change. Setting Source resets Status to NotReady and starts playing at once when AutoPlay is
 * true, which is the default. Pause needs Playing and Stop needs any status but NotReady, so
 * repeating them does nothing.
 */
using System;
using FormsVideoLibrary.Platform;
using Xamarin.Forms;

namespace FormsVideoLibrary
{
    /// <summary>
    /// Plays its Source through the platform's media playback: on its own when AutoPlay is set,
    /// or with Play/Pause/Stop. Shows what it plays and its status.
    /// </summary>
    public class VideoPlayer : ContentView, IVideoPlayerController
    {
        /// <summary>
        /// The Forms property system runs OnSourceChanged only when the value actually changes, so
        /// setting the same source again does not restart it.
        /// </summary>
        public static readonly BindableProperty SourceProperty =
            BindableProperty.Create(nameof(Source), typeof(VideoSource), typeof(VideoPlayer), null,
                propertyChanged: (b, o, n) => ((VideoPlayer)b).OnSourceChanged());

        public static readonly BindableProperty AutoPlayProperty =
            BindableProperty.Create(nameof(AutoPlay), typeof(bool), typeof(VideoPlayer), true);

        public static readonly BindableProperty AreTransportControlsEnabledProperty =
            BindableProperty.Create(nameof(AreTransportControlsEnabled), typeof(bool), typeof(VideoPlayer), true);

        readonly Label _display = new Label();

        public VideoPlayer()
        {
            Content = _display;
        }

        public VideoSource Source
        {
            get => (VideoSource)GetValue(SourceProperty);
            set => SetValue(SourceProperty, value);
        }

        public bool AutoPlay
        {
            get => (bool)GetValue(AutoPlayProperty);
            set => SetValue(AutoPlayProperty, value);
        }

        public bool AreTransportControlsEnabled
        {
            get => (bool)GetValue(AreTransportControlsEnabledProperty);
            set => SetValue(AreTransportControlsEnabledProperty, value);
        }

        /// <summary>
        /// A plain property, so setting it raises no change notification; only Show reflects it on
        /// screen.
        /// </summary>
        public VideoStatus Status { get; set; }

        public TimeSpan Duration { get; set; }

        public void Play()
        {
            if (Source == null)
                return;
            // Play does not check Status, so it also resumes from Paused and calls
            // VideoPlayback.Play again while already playing.
            VideoPlayback.Play(Source.ToString());
            Status = VideoStatus.Playing;
            Show();
        }

        public void Pause()
        {
            if (Source == null || Status != VideoStatus.Playing)
                return;
            VideoPlayback.Pause(Source.ToString());
            Status = VideoStatus.Paused;
            Show();
        }

        public void Stop()
        {
            if (Source == null || Status == VideoStatus.NotReady)
                return;
            VideoPlayback.Stop(Source.ToString());
            Status = VideoStatus.NotReady;
            Show();
        }

        void OnSourceChanged()
        {
            // The reset comes first, so a new source never keeps the previous status and Pause
            // will not act until Play has run.
            Status = VideoStatus.NotReady;
            if (Source != null && AutoPlay)
                Play();
            else
                Show();
        }

        void Show()
        {
            // For example, a Playing status with Source "clip.mp4" shows "playing: clip.mp4". For
            // a UriVideoSource, Source is written through ToString, which is its Uri.
            _display.Text = Source == null ? string.Empty : Status.ToString().ToLowerInvariant() + ": " + Source;
        }
    }
}
