// Stand-in for the device parts of Xamarin.Essentials the app calls: Connectivity, Clipboard,
// Launcher, Email, AppInfo. There is no phone, so the launcher, e-mail composer and settings
// screen print what they were asked to do.
using System;
using System.Collections.Generic;
using System.IO;
using System.Threading.Tasks;

namespace Xamarin.Essentials
{
    public enum NetworkAccess
    {
        Unknown = 0,
        None = 1,
        Local = 2,
        ConstrainedInternet = 3,
        Internet = 4,
    }

    public static class Connectivity
    {
        /// <summary>
        /// The network state the app sees: Internet unless a test or the launcher sets it
        /// (e.g. to NetworkAccess.None to play a phone without network).
        /// </summary>
        public static NetworkAccess NetworkAccess { get; set; } = NetworkAccess.Internet;
    }

    /// <summary>Thrown by a device call this device cannot do.</summary>
    public class FeatureNotSupportedException : NotSupportedException
    {
        public FeatureNotSupportedException(string message = null) : base(message)
        {
        }
    }

    public static class Clipboard
    {
        private static readonly object Gate = new object();
        private static string _text;

        public static Task SetTextAsync(string text)
        {
            lock (Gate)
            {
                _text = text;
            }

            return Task.CompletedTask;
        }

        public static Task<string> GetTextAsync()
        {
            lock (Gate)
            {
                return Task.FromResult(_text);
            }
        }
    }

    public static class Launcher
    {
        public static Task OpenAsync(Uri uri)
        {
            if (uri == null)
            {
                throw new ArgumentNullException(nameof(uri));
            }

            Console.WriteLine("[launcher] asked to open " + uri);
            return Task.CompletedTask;
        }
    }

    public static class AppInfo
    {
        public static void ShowSettingsUI()
        {
            Console.WriteLine("[settings] asked to show the app's settings screen");
        }
    }

    public class EmailAttachment
    {
        public EmailAttachment(string fullPath)
        {
            FullPath = fullPath ?? throw new ArgumentNullException(nameof(fullPath));
            FileName = Path.GetFileName(fullPath);
        }

        public string FullPath { get; }
        public string FileName { get; }
    }

    public class EmailMessage
    {
        public string Subject { get; set; }
        public string Body { get; set; }
        public List<string> To { get; set; } = new List<string>();
        public List<EmailAttachment> Attachments { get; set; } = new List<EmailAttachment>();
    }

    public static class Email
    {
        public static Task ComposeAsync(EmailMessage message)
        {
            if (message == null)
            {
                throw new ArgumentNullException(nameof(message));
            }

            Console.WriteLine("[email] composer opened: to=" + string.Join(", ", message.To ?? new List<string>())
                + " subject=\"" + message.Subject + "\"");
            if (!string.IsNullOrEmpty(message.Body))
            {
                Console.WriteLine("[email] body: " + message.Body);
            }

            foreach (EmailAttachment attachment in message.Attachments ?? new List<EmailAttachment>())
            {
                Console.WriteLine("[email] attachment: " + attachment.FullPath
                    + (File.Exists(attachment.FullPath) ? "" : " (file missing)"));
            }

            return Task.CompletedTask;
        }
    }
}
