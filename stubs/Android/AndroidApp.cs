// Stand-in for Android (Mono.Android): the few Android types the app's Android head uses
// (Context, Activity, Bundle, ActivityAttribute, ConfigChanges, ResourceIdManager, PreserveAttribute).
using System;

namespace Android.OS
{
    /// <summary>Stand-in for Android.OS.Bundle: saved instance state; the phone always hands a new, empty one.</summary>
    public class Bundle
    {
    }
}

namespace Android.Content
{
    /// <summary>Stand-in for Android.Content.Context.</summary>
    public abstract class Context
    {
    }
}

namespace Android.Content.PM
{
    /// <summary>Stand-in for Android.Content.PM.ConfigChanges (values as on Android).</summary>
    [Flags]
    public enum ConfigChanges
    {
        Mcc = 1, Mnc = 2, Locale = 4, Touchscreen = 8, Keyboard = 16, KeyboardHidden = 32, Navigation = 64,
        Orientation = 128, ScreenLayout = 256, UiMode = 512, ScreenSize = 1024, SmallestScreenSize = 2048,
        Density = 4096, LayoutDirection = 8192, FontScale = 1073741824,
    }

    /// <summary>Stand-in for Android.Content.PM.ScreenOrientation.</summary>
    public enum ScreenOrientation
    {
        Unspecified = -1, Landscape = 0, Portrait = 1, User = 2, Behind = 3, Sensor = 4, Nosensor = 5,
    }
}

namespace Android.App
{
    using Android.Content;
    using Android.OS;

    /// <summary>Stand-in for Android.App.Activity: the phone (Android.Phone) creates it and calls its lifecycle methods.</summary>
    public class Activity : Context
    {
        protected virtual void OnCreate(Bundle savedInstanceState) { }
        protected virtual void OnStart() { }
        protected virtual void OnResume() { }
        protected virtual void OnPause() { }
        protected virtual void OnStop() { }
        public virtual void OnBackPressed() => Console.WriteLine("[phone] back at the app's root: Android would close the app");

        internal void PerformCreate(Bundle b) => OnCreate(b);
        internal void PerformStart() => OnStart();
        internal void PerformResume() => OnResume();
        internal void PerformPause() => OnPause();
        internal void PerformStop() => OnStop();
    }

    /// <summary>Stand-in for Android.App.ActivityAttribute: MainLauncher = true marks the activity the phone starts.</summary>
    [AttributeUsage(AttributeTargets.Class, AllowMultiple = false, Inherited = false)]
    public sealed class ActivityAttribute : Attribute
    {
        public string Label { get; set; }
        public string Icon { get; set; }
        public string RoundIcon { get; set; }
        public string Theme { get; set; }
        public string Name { get; set; }
        public bool MainLauncher { get; set; }
        public bool NoHistory { get; set; }
        public bool Exported { get; set; }
        public Android.Content.PM.ConfigChanges ConfigurationChanges { get; set; }
        public Android.Content.PM.ScreenOrientation ScreenOrientation { get; set; }
    }
}

namespace Android.Runtime
{
    /// <summary>Stand-in for Android.Runtime.ResourceIdManager: resource ids are the constants in Resource.Designer.cs as they are.</summary>
    public static class ResourceIdManager
    {
        public static void UpdateIdValues() { }
    }

    /// <summary>Stand-in for Android.Runtime.PreserveAttribute (linker hint; nothing to do here).</summary>
    [AttributeUsage(AttributeTargets.All)]
    public sealed class PreserveAttribute : Attribute
    {
        public bool AllMembers { get; set; }
        public bool Conditional { get; set; }
    }
}
