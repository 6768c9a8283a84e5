/*
 * Looks up the store's subscription purchases for one product id. The store is connected only for
 * this call, and the finally block disconnects on every path, including the early return and
 * exceptions.
 */
using System.Linq;
using System.Threading.Tasks;
using BRINOFEN.Base.Services;
using Plugin.InAppBilling;
using Plugin.InAppBilling.Abstractions;
using Xamarin.Forms;

[assembly: Dependency(typeof(JALBEREX.Droid.InAppBillingHandler))]
namespace JALBEREX.Droid
{
    /// <summary>
    /// Asks the store for the user's subscriptions.
    /// </summary>
    public class InAppBillingHandler : IInAppBillingHandler
    {
        public async Task<InAppBillingPurchase> WasItemPurchased(string productId)
        {
            var billing = CrossInAppBilling.Current;
            try
            {
                if (!await billing.ConnectAsync())
                {
                    // The caller gets null both when there is no connection and when nothing was
                    // bought, and can't tell the two apart.
                    return null;
                }

                var purchases = await billing.GetPurchasesAsync(ItemType.Subscription);
                // The result is null when the store returns no list or when no id matches exactly.
                return purchases?.FirstOrDefault(p => p.ProductId == productId);
            }
            finally
            {
                await billing.DisconnectAsync();
            }
        }
    }
}
