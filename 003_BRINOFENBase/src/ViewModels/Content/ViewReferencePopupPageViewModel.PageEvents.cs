/*
 * Runs the reference popup. On arrival it loads one reference of an article and joins its lines
 * with HTML line breaks for the web view. Copying strips that markup and puts plain text on the
 * clipboard. Web links tapped inside the reference are stopped in the popup and handed on to be
 * opened elsewhere. Leaving the popup clears the application property that marks it as open.
 */
using System;
using System.Text.RegularExpressions;
using BRINOFEN.Base.Events;
using BRINOFEN.Base.Infrastructure;
using BRINOFEN.Base.ViewModels.MasterDetailRoot;
using Prism.Commands;
using Prism.Events;
using Prism.Navigation;
using Prism.Services;
using Rg.Plugins.Popup.Services;
using Xamarin.Essentials;
using Xamarin.Forms;
using System.Threading.Tasks;

namespace BRINOFEN.Base.ViewModels.Content
{
    public partial class ViewReferencePopupPageViewModel : BaseViewModel
    {
        public override async void OnNavigatedTo(INavigationParameters parameters)
        {
            var path = _navigationService.GetNavigationUriPath();

            // Both ids must be present; otherwise nothing is loaded and the reference text keeps
            // its previous value.
            if (parameters != null && parameters.ContainsKey("articleId") &&
                parameters.ContainsKey("referenceId"))
            {
                ArticleId = (string) parameters["articleId"];

                var referenceLines =
                    await _contentRepository.GetReferenceContentByArticleIdAndReferenceId(
                        (string) parameters["articleId"], (string) parameters["referenceId"]);
                PlainReferenceText = string.Join("</br>", referenceLines);

                var html = @"<!DOCTYPE html>
                <html>
                <head>
	                <title></title>
                    <style>body { font-family: sans-serif; } </style>
                </head>
                <body>" + PlainReferenceText + "</body></html>";
                HtmlReferenceSource.Html = PlainReferenceText;
            }
        }

        /// <summary>
        /// The popup has closed: the article's reference links may open it again.
        /// </summary>
        public override void OnNavigatedFrom(INavigationParameters parameters)
        {
            Application.Current.Properties["IsReferencePoppOpen"] = false;
        }

        public async Task CopyTextToClipboard()
        {
            // Everything from "<" to the next ">" is removed, including the separators joined in
            // on arrival, so the lines end up run together: ["A","B"] becomes "A</br>B" and then
            // "AB".
            var stripPlainText = Regex.Replace(PlainReferenceText, @"<[^>]*>", String.Empty);

            await Clipboard.SetTextAsync(stripPlainText);
            // Label and colour change to confirm the copy; nothing in this code sets them back.
            CopyButtonText = "COPIED";
            CopyButtonColor = Color.Green;
        }

        public async Task Navigating(WebNavigatingEventArgs e)
        {
            // Only URLs that contain an http or https scheme are cancelled in the web view; any
            // other navigation goes ahead inside it.
            if (e.Url.Contains("https://") ||
                e.Url.Contains("http://"))
            {
                e.Cancel = true;

                // A ".pdf" anywhere in the URL asks the user first, and the system browser opens
                // only when OK is chosen.
                if (e.Url.Contains(".pdf"))
                {
                    var openPdf = await _dialogService.DisplayAlertAsync("External Content",
                        "You are trying to open a pdf in an external browser", "OK", "Cancel");

                    if (openPdf)
                    {
                        Device.OpenUri(new Uri(e.Url));
                    }
                }
                else
                {
                    // Other web links are published as an event carrying the URL, and the popup is
                    // closed so that whatever handles the event can show the content.
                    _eventAggregator.GetEvent<LoadExternalWebContentEvent>().Publish(e.Url);
                    _navigationService.GoBackAsync();
                }
            }
        } 
    }
}
