// Stand-in for the phone's screen and finger: starts the app (Android.Phone finds the [Activity(MainLauncher = true)]
// class), prints the page on top after every change, and reads commands from standard input, one a line:
//   tap N | N | type N TEXT | swipe left|right | back | menu | sleep | resume | quit
// At the end of standard input (none given, or a script piped in) it waits until the screen has not changed for
// JALBEREX_IDLE_MS milliseconds (default 2000), but at most JALBEREX_TIMEOUT_SEC seconds (default 60), then exits 0.
using System;
using Android;

static class Program
{
    static readonly object console = new object();

    static int Main()
    {
        var phone = Phone.Start(show: text => { lock (console) Console.Write("\n" + text); });
        new System.Threading.Thread(() => { phone.WaitQuit(System.Threading.Timeout.InfiniteTimeSpan); Console.Out.Flush(); Environment.Exit(0); }) { IsBackground = true }.Start();
        string line;
        while ((line = Console.ReadLine()) != null)
        {
            lock (console) Console.WriteLine("> " + line);
            try { phone.Run(line); }
            catch (ArgumentException e) { lock (console) Console.WriteLine("? " + e.Message); }
            catch (Exception e) { lock (console) Console.WriteLine("! the app threw: " + e); }
            if (phone.HasQuit) return 0;
        }
        phone.WaitQuiet(TimeSpan.FromMilliseconds(Number("JALBEREX_IDLE_MS", 2000)), TimeSpan.FromSeconds(Number("JALBEREX_TIMEOUT_SEC", 60)));
        return 0;
    }

    static int Number(string variable, int otherwise) =>
        int.TryParse(Environment.GetEnvironmentVariable(variable), out var n) ? n : otherwise;
}
