using System;
using System.IO;
using Xamarin.Forms;

namespace JALBEREX.Tests
{
    /// <summary>
    /// Gives a test its own empty data folder and a running Xamarin.Forms on the phone stand-in.
    /// </summary>
    public static class AppData
    {
        public static string NewFolder()
        {
            var dir = Path.Combine(Path.GetTempPath(), "jalberex-test-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(dir);
            Environment.SetEnvironmentVariable("JALBEREX_DATA_DIR", dir);
            System.Reflection.Assembly.Load("JALBEREX.Droid");
            Forms.Init(null, null);
            if (Application.Current == null)
            {
                // The app's own settings dictionaries, as App.xaml merges them.
                var app = new Application();
                app.Resources.MergedDictionaries.Add(new JALBEREX.ResourceDictionaries.AppSettings());
                app.Resources.MergedDictionaries.Add(new JALBEREX.ResourceDictionaries.AuthenticationSettings());
                app.Resources.MergedDictionaries.Add(new JALBEREX.ResourceDictionaries.Colors());
                Application.Current = app;
            }
            return dir;
        }
    }
}
