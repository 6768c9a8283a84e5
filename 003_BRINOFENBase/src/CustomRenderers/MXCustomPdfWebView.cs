using Xamarin.Forms;

namespace BRINOFEN.Base.CustomRenderers
{
    /// <summary>
    /// Shows the PDF file at Uri; taps on its links are reported through LinkClickedEvent.
    /// </summary>
    public class MXCustomPdfWebView : WebView
    {
        public static readonly BindableProperty UriProperty =
            BindableProperty.Create(nameof(Uri), typeof(string), typeof(MXCustomPdfWebView), default(string));

        public string Uri
        {
            get => (string)GetValue(UriProperty);
            set => SetValue(UriProperty, value);
        }

        public event WebLinkClickDelegate LinkClickedEvent;

        /// <summary>
        /// Called by the platform when the user taps a link in the document.
        /// </summary>
        public void SendLinkClicked(string link)
        {
            LinkClickedEvent?.Invoke(new WebLinkClickedEventArgs { Link = link });
        }
    }
}
