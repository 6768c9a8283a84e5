// Stand-in support for PCLStorage and Xamarin.Essentials: the one place that decides where the
// app keeps its files on this machine (the phone's app-private "files" folder).
using System;

namespace PCLStorage
{
    /// <summary>
    /// The app's data folder: the environment variable JALBEREX_DATA_DIR when it is set, otherwise
    /// a folder "JALBEREX" under the user's local application data. Read on every call, so a test
    /// that sets the variable gets its own folder; work started after <see cref="Pin"/> (its tasks,
    /// timers and UI work) keeps the folder pinned then. The folder is created when first asked for.
    /// PCLStorage's LocalStorage and Xamarin.Essentials' Preferences file both live here; the
    /// platform services should use the same folder.
    /// </summary>
    public static class AppDataFolder
    {
        public const string EnvironmentVariable = "JALBEREX_DATA_DIR";

        static readonly System.Threading.AsyncLocal<string> pinned = new System.Threading.AsyncLocal<string>();

        /// <summary>Pins the folder for the calling code and all work it starts (null: unpins).</summary>
        public static void Pin(string path) => pinned.Value = path;

        public static string Path
        {
            get
            {
                string path = pinned.Value ?? Environment.GetEnvironmentVariable(EnvironmentVariable);
                if (string.IsNullOrWhiteSpace(path))
                {
                    path = System.IO.Path.Combine(
                        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData, Environment.SpecialFolderOption.Create),
                        "JALBEREX");
                }

                path = System.IO.Path.GetFullPath(path);
                System.IO.Directory.CreateDirectory(path);
                return path;
            }
        }
    }
}
