/*
 * Action handlers for the help page view model, most of which use the Prism navigation service to
 * open other pages by name. Configuration such as product ids, URLs, email addresses and messages
 * is read from Application.Current.Resources, so these keys must exist with the expected types.
 * ConnectAndPurchase runs a full billing session: connect, fetch product info, confirm with the
 * user, purchase, and always disconnect. SendSupportEmail checks the network first, then either
 * opens a support web page or composes an email with an optional zipped log file attached.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using BRINOFEN.Base.Services;
using BRINOFEN.Base.ViewModels.MasterDetailRoot;
using Plugin.InAppBilling;
using Plugin.InAppBilling.Abstractions;
using Plugin.StoreReview.Abstractions;
using Prism.Events;
using Prism.Navigation;
using Xamarin.Essentials;
using Xamarin.Forms;

namespace BRINOFEN.Base.ViewModels
{
    public partial class HelpPageViewModel : BaseViewModel
    {
        async Task LaunchMediaPlayerHomePage()
        {
            await _navigationService.NavigateAsync("BaseMediaPlayerHomePage");
        }

        async Task LaunchVideoPage()
        {
            // The stream URL is the PodcastApiUrl resource with a fixed track path appended.
            var streamUrl = (string)Application.Current.Resources["PodcastApiUrl"] + "/tracks/606942543/stream";
            // The parameter is given in query-string form, so the video page reads the URL under
            // the key videoLink.
            var navParam = new NavigationParameters("videoLink=" + streamUrl);
            await _navigationService.NavigateAsync("VideoPlayerPage", navParam);

            // The flag is reset only after NavigateAsync returns, in the app-wide Properties
            // dictionary.
            Application.Current.Properties["IsSearchResultDisplayPageOpen"] = false;
        }

        async Task ShareApp()
        {
            await _navigationService.NavigateAsync("RateAppPopupPage");
        }

        async Task PerformInAppPurchase()
        {
            // MakePurchase is only reached when the service reports no active purchase, so an item
            // that is already active is not bought again.
            var purchaseProcessWasSuccessfull = await _inAppPurchaseService.WasItemPurchasedAndStillActive();

            if (purchaseProcessWasSuccessfull)
            {
                return;
            }

            await _inAppPurchaseService.MakePurchase();
        }

        async Task<bool> ConnectAndPurchase()
        {
            // Unsupported platforms return false without showing any dialog.
            if (!CrossInAppBilling.IsSupported)
                return false;

            var billing = CrossInAppBilling.Current;

            try
            {
                // The same product id is also held as an array because GetProductInfoAsync takes a
                // collection of ids.
                var productIds = new string[] { (string)Application.Current.Resources["InAppPurchaseProductId"] };
                var productId = (string)Application.Current.Resources["InAppPurchaseProductId"];
                var payload = (string)Application.Current.Resources["InAppPurchasePayload"];

                //try to connect and fail if we can't connect
                var connected = await billing.ConnectAsync(ItemType.InAppPurchase);

                // A failed connection shows an alert and returns false, and the finally block
                // still calls DisconnectAsync.
                if (!connected)
                {
                    await _dialogService.DisplayAlertAsync("Oops!", "There is a problem connecting to iTunes.", "Cancel");
                    return false;
                }

                var products = await billing.GetProductInfoAsync(ItemType.Subscription, productIds);
                // Only the first returned product is used. An empty result gives null and takes
                // the failure branch.
                var productInfo = products.FirstOrDefault();

                if (productInfo == null)
                {
                    await _dialogService.DisplayAlertAsync("Failed", "There was a problem getting information about subscription.", "OK");
                    return false;
                }

                string message = "Do you really wat to buy " + productInfo.Name + ".\n Price is " + productInfo.LocalizedPrice + ".";
                // With both accept and cancel buttons, DisplayAlertAsync returns true only when
                // the user taps Buy.
                bool buy = await _dialogService.DisplayAlertAsync("Subsribe to Northwind", message, "Buy", "Cancel");

                if (!buy)
                {
                    return false;
                }

                // The configured payload is passed with the purchase, and null means no purchase
                // verification object is supplied.
                var purchase = await billing.PurchaseAsync(productId, ItemType.Subscription, payload, null);

                //possibility that a null came through.
                if (purchase == null)
                {
                    await _dialogService.DisplayAlertAsync("Failed", "There was a problem making the purchase", "OK");
                    return false;
                }
                else
                {
                    await _dialogService.DisplayAlertAsync("Success", "Successfully purchased subscription.", "OK");
                    return true;
                }
            }
            catch (InAppBillingPurchaseException purchaseEx)
            {
                //Standard IAP exception
                var errorMessage = string.Empty;
                // Only these four errors produce a message. Any other PurchaseError leaves
                // errorMessage empty, and the method returns false without an alert.
                switch (purchaseEx.PurchaseError)
                {
                    case PurchaseError.AppStoreUnavailable:
                        errorMessage = "Currently the app store seems to be unavailble, please try again later.";
                        break;
                    case PurchaseError.BillingUnavailable:
                        errorMessage = "Billing seems to be unavailable, please try again later.";
                        break;
                    case PurchaseError.PaymentInvalid:
                        errorMessage = "Payment seems to be invalid, please try again.";
                        break;
                    case PurchaseError.PaymentNotAllowed:
                        errorMessage = "Payment does not seem to be enabled/allowed, please try again.";
                        break;
                }

                if (string.IsNullOrWhiteSpace(errorMessage))
                {
                    return false;
                }

                await _dialogService.DisplayAlertAsync("Failed", errorMessage, "OK");
                return false;
            }
            catch (Exception)
            {
                //Something else has gone wrong
                return false;
            }
            finally
            {
                // This runs on every exit path, including the early returns after connecting and
                // both catch blocks.
                await billing.DisconnectAsync();
            }
        }

        async Task LaunchIntroScreensPage()
        {
            // The loading page receives showOnboardingScreens=True so that it shows the intro
            // screens.
            var param = new NavigationParameters("showOnboardingScreens=True");
            await _navigationService.NavigateAsync("InitialDataLoadingPage", param);
        }

        async Task SendSupportEmail()
        {
            // With no network the user only gets an alert. Otherwise the boolean resource
            // ShouldOpenSupportLink chooses between a web page and an email.
            if (!NetworkService.CheckNetworkStatus())
            {
                await _dialogService.DisplayAlertAsync("Alert", (string)Application.Current.Resources["noConnectionMessage"], "OK");
            }
            else if ((bool)Application.Current.Resources["ShouldOpenSupportLink"])
            {
                // The support link resource becomes the url parameter of the external web content
                // page.
                var param = new NavigationParameters($"url={(string)Application.Current.Resources["contactSupportLink"]}");
                await _navigationService.NavigateAsync("ExternalWebContentPage", param);
            }
            else
            {
                try
                {
                    string footer = BuildSupportEmailFooter();

                    var recipientList = new List<string>()
                    {
                        (string)Application.Current.Resources["supportEmail"],
                        (string)Application.Current.Resources["techSupportEmail"]
                    };

                    var message = new EmailMessage
                    {
                        Subject = (string)Application.Current.Resources["supportEmailSubject"],
                        Body = footer,
                        To = recipientList,
                    };

                    // The log file is built first. It is attached only if LogFile.zip exists in
                    // LogStore, using the path that BuildLogFile returned.
                    string logPath = await _errorLog.BuildLogFile(_contentRepository);

                    if (await FileManager.FileExists("LogStore", "LogFile.zip"))
                    {
                        message.Attachments.Add(new EmailAttachment(logPath));
                    }

                    // Any exception from building the message or opening the composer is caught
                    // below.
                    await Email.ComposeAsync(message);
                }
                catch (Exception ex)
                {
                    // The error is logged through the content repository before the user sees the
                    // alert.
                    await _errorLog.PostErrorMessage(_contentRepository, ex.Message, ex.StackTrace);
                    await _dialogService.DisplayAlertAsync("Email problem", "Sorry, there was a problem sending an email, please try again later.", "OK");
                }
            }
        }
    }
}
