using System;
using Xamarin.Forms;

namespace BRINOFEN.Base.ViewModels.MasterDetailRoot
{
    /// <summary>
    /// The app's loading indicator: Loading() marks the page on top busy until the returned
    /// object is disposed.
    /// </summary>
    public class UserDialogHelper
    {
        public static UserDialogHelper Instance { get; } = new UserDialogHelper();

        public IDisposable Loading(string message = null)
        {
            var page = Application.Current?.MainPage;
            if (page != null)
                page.IsBusy = true;
            return new BusyScope(page);
        }

        sealed class BusyScope : IDisposable
        {
            readonly Page _page;

            public BusyScope(Page page)
            {
                _page = page;
            }

            public void Dispose()
            {
                if (_page != null)
                    _page.IsBusy = false;
            }
        }
    }
}
