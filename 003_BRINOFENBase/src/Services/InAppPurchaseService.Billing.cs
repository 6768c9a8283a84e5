/*
 * Checks, prices and buys one subscription product through the cross-platform in-app billing
 * plugin, with the product id chosen per platform from application resources. Every path that
 * enters a try block connects to the store, makes its store calls and disconnects in finally. That
 * covers early returns and caught exceptions alike. Failures are never thrown to callers: they
 * come back as false or as an empty price string, and purchase errors are only written to debug
 * output.
 */
using Plugin.InAppBilling;
using Plugin.InAppBilling.Abstractions;
using System;
using System.Linq;
using System.Threading.Tasks;
using Xamarin.Forms;

namespace BRINOFEN.Base.Services
{
    public partial class InAppPurchaseService
    {
        public async Task<bool> HasInAppPurchase()
        {
            // When the feature flag resource is false, no store connection is attempted at all.
            if (!(bool)Application.Current.Resources["SupportInAppPurchases"])
            {
                return false;
            }

            // Only the exact platform name "iOS" selects the iOS id; every other platform uses the
            // Android id.
            string productId = Device.RuntimePlatform == "iOS" ? (string)Application.Current.Resources["iOSInAppPurchaseProductId"] : (string)Application.Current.Resources["AndroidInAppPurchaseProductId"];

            var billing = CrossInAppBilling.Current;

            try
            {
                bool connected = await billing.ConnectAsync();

                if (!connected)
                {
                    return false;
                }

                // Only subscription purchases are listed, and a match on the product id alone
                // decides the result.
                var purchases = await billing.GetPurchasesAsync(ItemType.Subscription);
                if (purchases != null)
                {
                    if (purchases.Any(p => p.ProductId == productId))
                    {
                        return true;
                    }
                }

                return false;
            }
            catch (InAppBillingPurchaseException)
            {
            }
            catch (Exception)
            {
            }
            finally
            {
                // Disconnect runs after the return value above is set, so returning true or false
                // still closes the connection.
                await billing.DisconnectAsync();
            }

            // Reached only when one of the empty catch blocks swallowed an exception, which then
            // reads as "no purchase".
            return false;
        }

        /// <summary>
        /// The store's price for the product, e.g. "£4.99"; empty when the store does not list it.
        /// </summary>
        public async Task<string> GetProductPriceString(string productId)
        {
            var billing = CrossInAppBilling.Current;

            try
            {
                // Connects for the subscription item type, while the other two methods call
                // ConnectAsync without an argument.
                if (!await billing.ConnectAsync(ItemType.Subscription))
                {
                    return string.Empty;
                }

                var products = await billing.GetProductInfoAsync(ItemType.Subscription, productId);
                // A null product list, no product with this id, or a null price all collapse to
                // the empty string.
                return products?.FirstOrDefault(p => p.ProductId == productId)?.LocalizedPrice ?? string.Empty;
            }
            catch (Exception)
            {
                return string.Empty;
            }
            finally
            {
                await billing.DisconnectAsync();
            }
        }

        // Purchase an item
        public async Task<bool> MakePurchase()
        {
            // The support check sits before the try, so unsupported platforms return false without
            // connecting or disconnecting.
            if (!CrossInAppBilling.IsSupported)
            {
                return false;
            }

            var billing = CrossInAppBilling.Current;

            try
            {
                string productId = Device.RuntimePlatform == "iOS" ? (string)Application.Current.Resources["iOSInAppPurchaseProductId"] : (string)Application.Current.Resources["AndroidInAppPurchaseProductId"];

                var items = new string[] { productId };
                // Payload from resources is passed to PurchaseAsync with the subscription item
                // type.
                var payload = (string)Application.Current.Resources["InAppPurchasePayload"];

                // Try and connect to the inapp billing
                var connected = await billing.ConnectAsync();

                if (!connected)
                {
                    return false;
                }

                // Try to purchase this item
                var purchase = await billing.PurchaseAsync(productId, ItemType.Subscription, payload);

                //Possibility that a null came through.
                if (purchase == null)
                {
                    //did not purchase
                    return false;
                }
                else
                {
                    var id = purchase.Id;
                    var token = purchase.PurchaseToken;
                    var state = purchase.State;

                    // Any non-null purchase result is treated as a successful purchase.
                    return true;
                }
            }
            catch (InAppBillingPurchaseException purchaseEx)
            {
                //Billing Exception handle this based on the type

                string purchaseErrorMessage = string.Empty;

                // Only these four error kinds get a message; any other kind leaves it empty, so
                // nothing is logged, but false is still returned.
                switch (purchaseEx.PurchaseError)
                {
                    case PurchaseError.AppStoreUnavailable:
                        purchaseErrorMessage = "Currently the app store seems to be unavailble, please try again later.";
                        break;
                    case PurchaseError.BillingUnavailable:
                        purchaseErrorMessage = "Billing seems to be unavailable, please try again later.";
                        break;
                    case PurchaseError.PaymentInvalid:
                        purchaseErrorMessage = "Payment seems to be invalid, please try again.";
                        break;
                    case PurchaseError.PaymentNotAllowed:
                        purchaseErrorMessage = "Payment does not seem to be enabled/allowed, please try again.";
                        break;
                }

                if (!string.IsNullOrWhiteSpace(purchaseErrorMessage))
                {
                    System.Diagnostics.Debug.WriteLine("Error: " + purchaseErrorMessage);
                }

                return false;
            }
            catch (Exception ex)
            {
                //Something else has gone wrong, log it

                System.Diagnostics.Debug.WriteLine("Issue connecting: " + ex);
                return false;
            }
            finally
            {
                // Disconnect runs after any return inside try or either catch, so a failed
                // purchase does not leave the store connected.
                await billing.DisconnectAsync();
            }
        }
    }
}
