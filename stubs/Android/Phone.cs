// Stand-in for the phone itself (Android starting the app and drawing it): finds the launcher activity, runs its
// lifecycle on the single UI thread, shows the page on top as text after every change and acts on typed commands.
// The launcher program (stubs/Launcher) and tests both use it:
//   var phone = Android.Phone.Start();          // finds [Activity(MainLauncher = true)], OnCreate, start
//   string text = phone.Screen();               // what the screen shows now (after the UI queue drains)
//   text = phone.Run("tap 2");                  // tap N | type N TEXT | swipe left|right | back | menu | sleep | resume | quit | N
//   text = phone.WaitForScreen(s => s.Contains("Home"), TimeSpan.FromSeconds(10));
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading;
using Android.App;
using Xamarin.Forms;

namespace Android
{
    public sealed class Phone
    {
        /// <summary>The phone running now (one per process: Xamarin.Forms keeps its state in statics).</summary>
        public static Phone Current { get; private set; }

        /// <summary>Hook: the open popups, bottom first (Rg.Plugins.Popup's PopupNavigation.Instance.PopupStack).
        /// By default read by reflection from a loaded type Rg.Plugins.Popup.Services.PopupNavigation.</summary>
        public static Func<IReadOnlyList<Page>> PopupStack = () => PopupNavigationCall("PopupStack") is System.Collections.IEnumerable e ? e.OfType<Page>().ToList() : new List<Page>();

        /// <summary>Hook: close the top popup (`back` while a popup shows). By default PopupNavigation.Instance.PopAsync().</summary>
        public static Action PopPopup = () => PopupNavigationCall("PopAsync");

        /// <summary>Raised on the UI thread with the screen's text each time it changes.</summary>
        public event Action<string> ScreenChanged;

        /// <summary>Exceptions the app threw on the UI thread (they are also written to standard error).</summary>
        public readonly List<Exception> Errors = new List<Exception>();

        public Activity Activity { get; private set; }
        public Application App { get; private set; }
        public bool HasQuit => quit.IsSet;
        /// <summary>When the screen's text last changed.</summary>
        public DateTime LastChange { get; private set; } = DateTime.UtcNow;

        readonly ManualResetEventSlim quit = new ManualResetEventSlim();
        readonly UiLoop loop = UiLoop.Main;
        Screen screen;
        string lastText;
        List<Page> shown = new List<Page>();
        static readonly TimeSpan drainTimeout = TimeSpan.FromSeconds(30);

        Phone() { }

        /// <summary>Starts the app as Android would: the [Activity(MainLauncher = true)] class found in the loaded
        /// assemblies and the .dll files beside the program (or the given one) gets OnCreate(new Bundle()), OnStart
        /// (Application.SendStart) and OnResume, all on the UI thread;
        /// `show` (optional) is subscribed to ScreenChanged before anything runs.</summary>
        public static Phone Start(Type activityType = null, Action<string> show = null)
        {
            var phone = new Phone();
            if (show != null) phone.ScreenChanged += show;
            Current = phone;
            // What the app starts from here on belongs to this phone and keeps the data folder it has now.
            UiLoop.Owner.Value = phone;
            PCLStorage.AppDataFolder.Pin(PCLStorage.AppDataFolder.Path);
            var context = ExecutionContext.Capture();
            phone.loop.Error = e => { phone.Errors.Add(e); Console.Error.WriteLine("[phone] unhandled exception on the UI thread: " + e); };
            phone.loop.Idle = () => ExecutionContext.Run(context, _ => phone.OnIdle(), null);
            Dialogs.Open.Clear();
            activityType ??= FindLauncherActivity();
            phone.loop.Invoke(() =>
            {
                phone.Activity = (Activity)Activator.CreateInstance(activityType);
                phone.Activity.PerformCreate(new Android.OS.Bundle());
                phone.Activity.PerformStart();
                phone.Activity.PerformResume();
                return 0;
            });
            phone.loop.Post(() => { });
            phone.loop.WaitDrained(drainTimeout);
            return phone;
        }

        /// <summary>Runs code on the UI thread and returns its result.</summary>
        public T Invoke<T>(Func<T> f) => loop.Invoke(f);
        public void Invoke(Action a) => loop.Invoke(() => { a(); return 0; });

        /// <summary>The screen's text once the UI queue has drained.</summary>
        public string Screen()
        {
            loop.WaitDrained(drainTimeout);
            return loop.Invoke(() => { OnIdle(); return lastText; });
        }

        /// <summary>Waits until the screen's text satisfies the condition; returns it (throws TimeoutException with the
        /// last text otherwise).</summary>
        public string WaitForScreen(Func<string, bool> condition, TimeSpan timeout)
        {
            var end = DateTime.UtcNow + timeout;
            while (true)
            {
                var text = Screen();
                if (condition(text)) return text;
                if (DateTime.UtcNow > end) throw new TimeoutException("the screen did not show what was awaited; it shows:\n" + text);
                Thread.Sleep(50);
            }
        }

        /// <summary>Waits until the screen has not changed for `quiet` (or the timeout passed); returns the screen.</summary>
        public string WaitQuiet(TimeSpan quiet, TimeSpan timeout)
        {
            var end = DateTime.UtcNow + timeout;
            while (!HasQuit && DateTime.UtcNow < end)
            {
                Screen();
                if (DateTime.UtcNow - LastChange >= quiet) break;
                Thread.Sleep(50);
            }
            return Screen();
        }

        /// <summary>Waits until the app quit (Application.Quit, `quit`). False on timeout.</summary>
        public bool WaitQuit(TimeSpan timeout) => quit.Wait(timeout);

        /// <summary>Runs one command on the UI thread and returns the screen after it:
        /// `tap N` or `N`, `type N TEXT`, `swipe left|right|up|down`, `back`, `menu`, `sleep`, `resume`, `quit`.
        /// Throws ArgumentException for a command it cannot do.</summary>
        public string Run(string command)
        {
            command = (command ?? "").Trim();
            if (command.Length == 0) return Screen();
            Screen();
            loop.Invoke(() => { Execute(command); return 0; });
            return Screen();
        }

        public void Sleep() => loop.Invoke(() => { Activity.PerformPause(); Activity.PerformStop(); return 0; });
        public void Resume() => loop.Invoke(() => { Activity.PerformStart(); Activity.PerformResume(); return 0; });

        /// <summary>The app is closed: it is sent to sleep and the phone is marked quit, so the work it posts later
        /// (timers, `await` continuations, downloads waiting on them) is dropped.</summary>
        public void Quit()
        {
            if (HasQuit) return;
            loop.Invoke(() => { if (!HasQuit) { Activity?.PerformPause(); Activity?.PerformStop(); } return 0; });
            quit.Set();
        }

        void Execute(string command)
        {
            var parts = command.Split(' ', 3, StringSplitOptions.RemoveEmptyEntries);
            var verb = parts[0].ToLowerInvariant();
            if (int.TryParse(verb, out _)) { parts = new[] { "tap", parts[0] }; verb = "tap"; }
            switch (verb)
            {
                case "tap":
                    var tap = Target(parts).Tap ?? throw new ArgumentException("nothing to tap on [" + parts[1] + "]: type into it");
                    tap();
                    break;
                case "type":
                    if (parts.Length < 2) throw new ArgumentException("type N TEXT");
                    var type = Target(parts).Type ?? throw new ArgumentException("[" + parts[1] + "] takes no text");
                    type(parts.Length > 2 ? parts[2] : "");
                    break;
                case "swipe":
                    if (parts.Length < 2 || !Enum.TryParse<SwipeDirection>(parts[1], true, out var dir)) throw new ArgumentException("swipe left|right|up|down");
                    var swipe = screen.Swipes.FirstOrDefault(s => s.Direction == dir).Swipe ?? throw new ArgumentException("nothing here swipes " + parts[1]);
                    swipe();
                    break;
                case "back": Back(); break;
                case "menu":
                    var flyout = Chain(Root(out _)).OfType<FlyoutPage>().FirstOrDefault() ?? throw new ArgumentException("this page has no menu");
                    flyout.IsPresented = !flyout.IsPresented;
                    break;
                case "sleep": Activity.PerformPause(); Activity.PerformStop(); break;
                case "resume": Activity.PerformStart(); Activity.PerformResume(); break;
                case "quit": Activity.PerformPause(); Activity.PerformStop(); quit.Set(); break;
                default: throw new ArgumentException("unknown command: " + command + " (tap N, type N TEXT, swipe left|right, back, menu, sleep, resume, quit)");
            }
        }

        Target Target(string[] parts)
        {
            if (parts.Length < 2 || !int.TryParse(parts[1], out var n) || n < 1 || n > screen.Targets.Count)
                throw new ArgumentException("no [" + (parts.Length > 1 ? parts[1] : "") + "] on the screen");
            return screen.Targets[n - 1];
        }

        void Back()
        {
            if (Dialogs.Open.Count > 0) { Dialogs.Open[^1].Cancel(); return; }
            if (PopupStack().Count > 0) { PopPopup(); return; }
            var modal = App.MainPage?.Navigation.ModalStack;
            if (modal != null && modal.Count > 0)
            {
                if (!modal[^1].SendBackButtonPressed()) App.MainPage.Navigation.PopModalAsync();
                return;
            }
            var open = Chain(App.MainPage).OfType<FlyoutPage>().FirstOrDefault(f => f.IsPresented);
            if (open != null) { open.IsPresented = false; return; }
            if (App.MainPage == null || !App.MainPage.SendBackButtonPressed()) Activity.OnBackPressed();
        }

        /// <summary>The page at the root of what shows: the top popup, else the top modal page, else MainPage.</summary>
        Page Root(out string note)
        {
            note = null;
            var popups = PopupStack();
            if (popups.Count > 0) { note = "(popup) "; return popups[^1]; }
            var modal = App?.MainPage?.Navigation.ModalStack;
            if (modal != null && modal.Count > 0) return modal[^1];
            return App?.MainPage;
        }

        /// <summary>The page and the pages it shows, down to the one whose content is on screen.</summary>
        static List<Page> Chain(Page page)
        {
            var chain = new List<Page>();
            while (page != null && !chain.Contains(page))
            {
                chain.Add(page);
                page = page switch
                {
                    FlyoutPage f => f.IsPresented ? f.Flyout : f.Detail,
                    NavigationPage n => n.CurrentPage,
                    TabbedPage t => t.CurrentPage,
                    CarouselPage c => c.CurrentPage,
                    _ => null,
                };
            }
            return chain;
        }

        /// <summary>The pages that have appeared (popups aside): as Chain, but a flyout page shows both its flyout and detail.</summary>
        static List<Page> Showing(Page page)
        {
            var chain = Chain(page);
            var flyout = chain.OfType<FlyoutPage>().FirstOrDefault();
            if (flyout == null) return chain;
            return chain.TakeWhile(p => p != flyout).Append(flyout).Concat(Showing(flyout.Flyout)).Concat(Showing(flyout.Detail)).Distinct().ToList();
        }

        /// <summary>After the UI queue drains: the shown pages appear (and get a platform), the screen is written
        /// and ScreenChanged raised when its text changed.</summary>
        void OnIdle()
        {
            if (App == null) return;
            var root = Root(out var note);
            var chain = Chain(root);
            var showing = Showing(App.MainPage?.Navigation.ModalStack.LastOrDefault() ?? App.MainPage);
            foreach (var p in shown.Where(p => !showing.Contains(p)).Reverse().ToList()) p.SendDisappearing();
            foreach (var p in chain.Concat(showing))
            {
                p.IsPlatformEnabled = true;
                if (!(p is INavigationPageController n)) continue;
                n.PopRequested -= OnPopRequested; // hooked once, and nothing here holds the page
                n.PopRequested += OnPopRequested;
            }
            foreach (var p in showing.Where(p => !shown.Contains(p)).ToList()) p.SendAppearing();
            shown = showing;

            var s = new Screen();
            if (Dialogs.Open.Count > 0) s.Dialog(Dialogs.Open[^1]);
            else if (root == null) s.Element(null);
            else s.Page(chain, note);
            screen = s;
            var text = s.Text.Length == 0 ? "(blank screen)\n" : s.Text;
            if (text != lastText)
            {
                lastText = text;
                LastChange = DateTime.UtcNow;
                ScreenChanged?.Invoke(text);
            }
        }

        /// <summary>As the platform's pop animation: an animated pop ends on a later turn of the UI loop, and the page
        /// stays in the NavigationPage's stack until then (a push asked for meanwhile follows it).</summary>
        static void OnPopRequested(object sender, Xamarin.Forms.Internals.NavigationRequestedEventArgs e)
        {
            if (!e.Animated) return;
            var ended = new System.Threading.Tasks.TaskCompletionSource<bool>();
            UiLoop.Main.Post(() => ended.SetResult(true), true);
            e.Task = ended.Task;
        }

        /// <summary>Called by FormsAppCompatActivity.LoadApplication.</summary>
        internal static void Loaded(Xamarin.Forms.Platform.Android.FormsAppCompatActivity activity, Application app)
        {
            if (Current != null) Current.App = app;
        }

        static object PopupNavigationCall(string member)
        {
            var type = AppDomain.CurrentDomain.GetAssemblies().Select(a => a.GetType("Rg.Plugins.Popup.Services.PopupNavigation")).FirstOrDefault(t => t != null);
            var instance = type?.GetProperty("Instance", BindingFlags.Public | BindingFlags.Static)?.GetValue(null);
            if (instance == null) return null;
            var property = instance.GetType().GetProperty(member);
            if (property != null) return property.GetValue(instance);
            var method = instance.GetType().GetMethods().FirstOrDefault(m => m.Name == member && m.GetParameters().All(p => p.IsOptional));
            return method?.Invoke(instance, method.GetParameters().Select(p => p.DefaultValue).ToArray());
        }

        static bool assembliesLoaded;

        /// <summary>Loads the app's assemblies as Android loads the APK's: every .dll beside the program (and beside
        /// the given assembly), so DependencyService finds their [assembly: Dependency] classes.</summary>
        internal static void LoadApplicationAssemblies(Assembly extra = null)
        {
            if (assembliesLoaded) return;
            assembliesLoaded = true;
            var dirs = new[] { AppContext.BaseDirectory, extra == null || string.IsNullOrEmpty(extra.Location) ? null : Path.GetDirectoryName(extra.Location) };
            foreach (var file in dirs.Where(d => d != null).Distinct().SelectMany(d => Directory.GetFiles(d, "*.dll")))
            {
                var name = Path.GetFileNameWithoutExtension(file);
                if (name.StartsWith("System.") || name.StartsWith("Microsoft.") || name.StartsWith("xunit") || name.StartsWith("testhost")) continue;
                try { Assembly.Load(AssemblyName.GetAssemblyName(file)); } catch (Exception) { }
            }
        }

        static Type FindLauncherActivity()
        {
            LoadApplicationAssemblies();
            var found = AppDomain.CurrentDomain.GetAssemblies().Where(a => !a.IsDynamic).SelectMany(Types)
                .Where(t => typeof(Activity).IsAssignableFrom(t) && !t.IsAbstract && t.GetCustomAttribute<ActivityAttribute>()?.MainLauncher == true)
                .ToList();
            if (found.Count == 0) throw new InvalidOperationException("no class marked [Activity(MainLauncher = true)] in the loaded assemblies or beside the program");
            if (found.Count > 1) Console.Error.WriteLine("[phone] several launcher activities; starting " + found[0].FullName);
            return found[0];
        }

        static IEnumerable<Type> Types(Assembly a)
        {
            try { return a.GetTypes(); }
            catch (ReflectionTypeLoadException e) { return e.Types.Where(t => t != null); }
            catch (Exception) { return Enumerable.Empty<Type>(); }
        }
    }
}
