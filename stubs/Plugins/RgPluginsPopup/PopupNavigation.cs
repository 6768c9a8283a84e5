// Stand-in for Rg.Plugins.Popup: the popup stack. PopupNavigation.Instance keeps the pages
// shown as popups in a list (PopupStack, bottom first, the last one is on top) and raises
// Pushed / Popped after every change, so the screen (the phone stand-in) can show the top one.
// A pushed popup gets Application.Current as its Parent (application resources reach it) until
// it is removed.
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using Rg.Plugins.Popup.Contracts;
using Rg.Plugins.Popup.Events;
using Rg.Plugins.Popup.Pages;
using Xamarin.Forms;

namespace Rg.Plugins.Popup.Contracts
{
    /// <summary>
    /// Rg.Plugins.Popup's interface also has Pushing and Popping events, which this stub lacks.
    /// </summary>
    public interface IPopupNavigation
    {
        IReadOnlyList<PopupPage> PopupStack { get; }

        event EventHandler<PopupNavigationEventArgs> Pushed;
        event EventHandler<PopupNavigationEventArgs> Popped;

        Task PushAsync(PopupPage page, bool animate = true);
        Task PopAsync(bool animate = true);
        Task PopAllAsync(bool animate = true);
        Task RemovePageAsync(PopupPage page, bool animate = true);
    }
}

namespace Rg.Plugins.Popup.Events
{
    public class PopupNavigationEventArgs : EventArgs
    {
        public PopupNavigationEventArgs(PopupPage page, bool isAnimated)
        {
            Page = page;
            IsAnimated = isAnimated;
        }

        public PopupPage Page { get; }
        public bool IsAnimated { get; }
    }
}

namespace Rg.Plugins.Popup.Services
{
    public static class PopupNavigation
    {
        public static IPopupNavigation Instance { get; } = new PopupStackNavigation();

        sealed class PopupStackNavigation : IPopupNavigation
        {
            readonly List<PopupPage> _stack = new List<PopupPage>();

            public IReadOnlyList<PopupPage> PopupStack => _stack.ToArray();

            public event EventHandler<PopupNavigationEventArgs> Pushed;
            public event EventHandler<PopupNavigationEventArgs> Popped;

            /// <summary>
            /// Nothing is animated or drawn here: animate only reaches the event args, and the task
            /// is already complete when returned, whereas Rg.Plugins.Popup waits for the platform
            /// to show the page.
            /// </summary>
            public Task PushAsync(PopupPage page, bool animate = true)
            {
                if (page == null)
                    throw new ArgumentNullException(nameof(page));
                if (_stack.Contains(page))
                    throw new InvalidOperationException("The page is already on the popup stack.");

                if (page.Parent == null)
                    page.Parent = Application.Current;
                _stack.Add(page);
                Pushed?.Invoke(this, new PopupNavigationEventArgs(page, animate));
                return Task.CompletedTask;
            }

            public Task PopAsync(bool animate = true)
            {
                if (_stack.Count == 0)
                    throw new InvalidOperationException("There is no page on the popup stack.");
                Remove(_stack[_stack.Count - 1], animate);
                return Task.CompletedTask;
            }

            public Task PopAllAsync(bool animate = true)
            {
                while (_stack.Count > 0)
                    Remove(_stack[_stack.Count - 1], animate);
                return Task.CompletedTask;
            }

            public Task RemovePageAsync(PopupPage page, bool animate = true)
            {
                if (page == null)
                    throw new ArgumentNullException(nameof(page));
                if (!_stack.Contains(page))
                    throw new InvalidOperationException("The page is not on the popup stack.");
                Remove(page, animate);
                return Task.CompletedTask;
            }

            void Remove(PopupPage page, bool animate)
            {
                _stack.Remove(page);
                if (page.Parent == Application.Current)
                    page.Parent = null;
                Popped?.Invoke(this, new PopupNavigationEventArgs(page, animate));
            }
        }
    }
}
