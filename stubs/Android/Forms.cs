// Stand-in for Xamarin.Forms.Platform.Android: Forms.Init and FormsAppCompatActivity. With no phone, Forms.Init
// gives Xamarin.Forms what the Android platform would: Device.PlatformServices, Device.Info, the idiom, the system
// styles, Application.Properties storage, DependencyService over the app's assemblies, and the alert subscriptions.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Runtime.Serialization;
using System.Threading.Tasks;
using Android.App;
using Android.OS;
using Xamarin.Forms.Internals;

namespace Xamarin.Forms
{
    /// <summary>Stand-in for Xamarin.Forms.Forms of the Android platform assembly.</summary>
    public static class Forms
    {
        public static bool IsInitialized { get; private set; }

        /// <summary>The app's data folder: env JALBEREX_DATA_DIR, else LocalApplicationData/JALBEREX. Created on use.</summary>
        public static string DataDirectory => PCLStorage.AppDataFolder.Path;

        public static void Init(Android.Content.Context activity, Bundle bundle)
        {
            if (activity != null) Android.Phone.LoadApplicationAssemblies(activity.GetType().Assembly);
            if (IsInitialized) return;
            IsInitialized = true;
            Device.PlatformServices = new Android.PlatformServices();
            Device.Info = new Android.PhoneDeviceInfo();
            Device.SetIdiom(TargetIdiom.Phone);
            DependencyService.RegisterSingleton<ISystemResourcesProvider>(new Android.SystemResources());
            DependencyService.RegisterSingleton<IDeserializer>(new Android.PropertiesStore());
            Android.Dialogs.Subscribe();
        }
    }
}

namespace Xamarin.Forms.Platform.Android
{
    /// <summary>Stand-in for FormsAppCompatActivity: holds the app; start/sleep/resume follow the activity's lifecycle.</summary>
    public class FormsAppCompatActivity : global::Android.App.Activity
    {
        /// <summary>
        /// These resource ids are only stored in this stub; on Android the activity inflates its
        /// toolbar and tab layouts from them.
        /// </summary>
        public static int TabLayoutResource { get; set; }
        public static int ToolbarResource { get; set; }

        bool started, paused;

        /// <summary>The app LoadApplication was given.</summary>
        public Application App { get; private set; }

        protected void LoadApplication(Application application)
        {
            App = application ?? throw new ArgumentNullException(nameof(application));
            if (Application.Current != application) Application.Current = application;
            global::Android.Phone.Loaded(this, application);
        }

        protected override void OnStart()
        {
            base.OnStart();
            if (!started) { started = true; App?.SendStart(); }
        }

        protected override void OnResume()
        {
            base.OnResume();
            if (paused) { paused = false; App?.SendResume(); }
        }

        protected override void OnPause()
        {
            base.OnPause();
            paused = true;
            App?.SendSleep();
        }
    }

    /// <summary>Stand-in for the older FormsApplicationActivity (same behaviour).</summary>
    public class FormsApplicationActivity : FormsAppCompatActivity
    {
    }
}

namespace Android
{
    using Xamarin.Forms;

    /// <summary>Device.PlatformServices on the phone: the UI loop, timers, sizes, hashes, storage.</summary>
    internal sealed class PlatformServices : IPlatformServices
    {
        static readonly System.Net.Http.HttpClient http = new System.Net.Http.HttpClient();

        public bool IsInvokeRequired => !UiLoop.Main.IsUiThread;
        public string RuntimePlatform => Device.Android;
        /// <summary>
        /// The theme is fixed to Light in this stub, whereas on Android it follows the phone's dark
        /// mode setting.
        /// </summary>
        public OSAppTheme RequestedTheme => OSAppTheme.Light;

        public void BeginInvokeOnMainThread(Action action) => UiLoop.Main.Post(action);

        public Ticker CreateTicker() => new LoopTicker();

        public Assembly[] GetAssemblies() => AppDomain.CurrentDomain.GetAssemblies().Where(a => !a.IsDynamic).ToArray();

        public string GetHash(string input) => GetMD5Hash(input);

        public string GetMD5Hash(string input)
        {
            using var md5 = System.Security.Cryptography.MD5.Create();
            var hash = md5.ComputeHash(System.Text.Encoding.UTF8.GetBytes(input));
            return string.Concat(hash.Select(b => b.ToString("x2")));
        }

        // Android's sp sizes for the named sizes.
        public double GetNamedSize(NamedSize size, Type targetElementType, bool useOldSizes) => size switch
        {
            NamedSize.Micro => 10, NamedSize.Small => 14, NamedSize.Medium => 17, NamedSize.Large => 22,
            NamedSize.Body => 16, NamedSize.Caption => 12, NamedSize.Header => 96, NamedSize.Subtitle => 16,
            NamedSize.Title => 24, _ => 14,
        };

        /// <summary>
        /// Every name gives Color.Default in this stub, unlike Android, which maps its system color
        /// names to colors.
        /// </summary>
        public Color GetNamedColor(string name) => Color.Default;

        public Task<Stream> GetStreamAsync(Uri uri, System.Threading.CancellationToken cancellationToken) =>
            http.GetStreamAsync(uri, cancellationToken);

        public IIsolatedStorageFile GetUserStoreForApplication() => new IsolatedStore();

        // Android hands a mailto: address to the e-mail app and anything else to the browser.
        public void OpenUriAction(Uri uri) => Console.WriteLine(uri.Scheme == "mailto"
            ? "[email] composer opened: to=" + Uri.UnescapeDataString(uri.OriginalString.Substring("mailto:".Length))
            : "[phone] open in browser: " + uri);

        public void StartTimer(TimeSpan interval, Func<bool> callback)
        {
            System.Threading.Timer timer = null;
            timer = new System.Threading.Timer(_ => UiLoop.Main.Post(() =>
            {
                if (callback()) timer.Change(interval, System.Threading.Timeout.InfiniteTimeSpan);
                else timer.Dispose();
            }), null, interval, System.Threading.Timeout.InfiniteTimeSpan);
        }

        public void QuitApplication() => Phone.Current?.Quit();

        /// <summary>
        /// No native view is measured in this stub: every view asks for a height of 40 and the
        /// width constraint, or 100 when that is infinite, whereas Android measures the real
        /// widget.
        /// </summary>
        public SizeRequest GetNativeSize(VisualElement view, double widthConstraint, double heightConstraint)
        {
            var w = double.IsInfinity(widthConstraint) ? 100 : widthConstraint;
            return new SizeRequest(new Size(w, 40));
        }
    }

    /// <summary>Animation ticker: a 16 ms timer whose signals run on the UI loop.</summary>
    internal sealed class LoopTicker : Ticker
    {
        System.Threading.Timer timer;
        readonly System.Diagnostics.Stopwatch clock = System.Diagnostics.Stopwatch.StartNew();

        protected override void EnableTimer() =>
            timer ??= new System.Threading.Timer(_ => UiLoop.Main.Post(() => SendSignals(clock.ElapsedMilliseconds), true), null, 16, 16);

        protected override void DisableTimer() { timer?.Dispose(); timer = null; }
    }

    /// <summary>Device.Info: a 1080x1920 phone at 3x (360x640 dp), portrait.</summary>
    internal sealed class PhoneDeviceInfo : DeviceInfo
    {
        /// <summary>
        /// These sizes and the portrait orientation are fixed in this stub; on Android they are
        /// read from the display and follow rotation.
        /// </summary>
        public PhoneDeviceInfo() => CurrentOrientation = DeviceOrientation.Portrait;
        public override Size PixelScreenSize => new Size(1080, 1920);
        public override Size ScaledScreenSize => new Size(360, 640);
        public override double ScalingFactor => 3;
    }

    /// <summary>The system styles Device.Styles names (as the Android platform provides them).</summary>
    internal sealed class SystemResources : ISystemResourcesProvider
    {
        public IResourceDictionary GetSystemResources()
        {
            var d = new ResourceDictionary();
            Style Text(double size) { var s = new Style(typeof(Label)); s.Setters.Add(new Setter { Property = Xamarin.Forms.Label.FontSizeProperty, Value = size }); return s; }
            d[Device.Styles.TitleStyleKey] = Text(24);
            d[Device.Styles.SubtitleStyleKey] = Text(16);
            d[Device.Styles.BodyStyleKey] = Text(16);
            d[Device.Styles.CaptionStyleKey] = Text(12);
            d[Device.Styles.ListItemTextStyleKey] = Text(16);
            d[Device.Styles.ListItemDetailTextStyleKey] = Text(14);
            return d;
        }
    }

    /// <summary>Application.Properties storage: a DataContract file in the data folder, as the Android platform does.</summary>
    internal sealed class PropertiesStore : IDeserializer
    {
        static string FilePath => Path.Combine(Forms.DataDirectory, "PropertyStore.forms");
        static DataContractSerializer Serializer => new DataContractSerializer(typeof(Dictionary<string, object>));

        public Task<IDictionary<string, object>> DeserializePropertiesAsync()
        {
            IDictionary<string, object> result = null;
            try
            {
                if (File.Exists(FilePath))
                    using (var stream = File.OpenRead(FilePath))
                        result = (IDictionary<string, object>)Serializer.ReadObject(stream);
            }
            catch (Exception e) { Console.Error.WriteLine("[phone] could not read Application.Properties: " + e.Message); }
            return Task.FromResult(result);
        }

        public Task SerializePropertiesAsync(IDictionary<string, object> properties)
        {
            var tmp = FilePath + ".tmp";
            using (var stream = File.Create(tmp))
                Serializer.WriteObject(stream, new Dictionary<string, object>(properties));
            File.Move(tmp, FilePath, true);
            return Task.CompletedTask;
        }
    }

    /// <summary>The app's isolated storage: folder "isolated" in the data folder.</summary>
    internal sealed class IsolatedStore : IIsolatedStorageFile
    {
        static string Full(string path) => Path.Combine(Forms.DataDirectory, "isolated", path.TrimStart('/', '\\'));

        public Task CreateDirectoryAsync(string path) { Directory.CreateDirectory(Full(path)); return Task.CompletedTask; }
        public Task<bool> GetDirectoryExistsAsync(string path) => Task.FromResult(Directory.Exists(Full(path)));
        public Task<bool> GetFileExistsAsync(string path) => Task.FromResult(File.Exists(Full(path)));
        public Task<DateTimeOffset> GetLastWriteTimeAsync(string path) => Task.FromResult(new DateTimeOffset(File.GetLastWriteTimeUtc(Full(path))));
        public Task<Stream> OpenFileAsync(string path, FileMode mode, FileAccess access) => OpenFileAsync(path, mode, access, FileShare.Read);
        public Task<Stream> OpenFileAsync(string path, FileMode mode, FileAccess access, FileShare share)
        {
            Directory.CreateDirectory(Path.GetDirectoryName(Full(path)));
            return Task.FromResult<Stream>(new FileStream(Full(path), mode, access, share));
        }
    }
}
