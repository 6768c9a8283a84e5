// Stand-in for the Android platform's alert dialogs: answers Page.DisplayAlert / DisplayActionSheet /
// DisplayPromptAsync (sent through MessagingCenter) with dialogs the phone shows on top and the user answers.
using System;
using System.Collections.Generic;
using System.Linq;
using Xamarin.Forms;
using Xamarin.Forms.Internals;

namespace Android
{
    /// <summary>One open dialog: its text and numbered choices.</summary>
    internal sealed class Dialog
    {
        public string Kind, Title, Message;
        public Prompt Prompt;                 // set for a prompt: the text being typed
        public readonly List<(string Label, Action Choose)> Choices = new List<(string, Action)>();
        public Action Cancel;                 // what `back` does
    }

    internal sealed class Prompt
    {
        public string Text, Placeholder;
    }

    internal static class Dialogs
    {
        static readonly object subscriber = new object();
        static bool subscribed;

        /// <summary>Open dialogs, the newest last (shown on top).</summary>
        public static readonly List<Dialog> Open = new List<Dialog>();

        public static void Subscribe()
        {
            if (subscribed) return;
            subscribed = true;
            MessagingCenter.Subscribe<Page, AlertArguments>(subscriber, Page.AlertSignalName, (page, a) =>
            {
                var d = new Dialog { Kind = "Alert", Title = a.Title, Message = a.Message };
                if (a.Accept != null) d.Choices.Add((a.Accept, () => Close(d, () => a.SetResult(true))));
                d.Cancel = () => Close(d, () => a.SetResult(false));
                d.Choices.Add((a.Cancel, d.Cancel));
                Show(d);
            });
            MessagingCenter.Subscribe<Page, ActionSheetArguments>(subscriber, Page.ActionSheetSignalName, (page, a) =>
            {
                var d = new Dialog { Kind = "Action sheet", Title = a.Title };
                foreach (var b in (a.Buttons ?? Enumerable.Empty<string>()).Where(b => b != null))
                    d.Choices.Add((b, () => Close(d, () => a.SetResult(b))));
                if (a.Destruction != null) d.Choices.Add((a.Destruction, () => Close(d, () => a.SetResult(a.Destruction))));
                d.Cancel = () => Close(d, () => a.SetResult(a.Cancel));
                if (a.Cancel != null) d.Choices.Add((a.Cancel, d.Cancel));
                Show(d);
            });
            MessagingCenter.Subscribe<Page, PromptArguments>(subscriber, Page.PromptSignalName, (page, a) =>
            {
                var d = new Dialog { Kind = "Prompt", Title = a.Title, Message = a.Message,
                    Prompt = new Prompt { Text = a.InitialValue ?? "", Placeholder = a.Placeholder } };
                d.Choices.Add((a.Accept ?? "OK", () => Close(d, () => a.SetResult(d.Prompt.Text))));
                d.Cancel = () => Close(d, () => a.SetResult(null));
                d.Choices.Add((a.Cancel ?? "Cancel", d.Cancel));
                Show(d);
            });
        }

        /// <summary>
        /// Showing a dialog only adds it to Open, where it waits for one of its choices or for
        /// Cancel; on Android the platform builds a native AlertDialog and puts it on screen.
        /// </summary>
        static void Show(Dialog d) => Open.Add(d);

        static void Close(Dialog d, Action answer)
        {
            Open.Remove(d);
            answer();
        }
    }
}
