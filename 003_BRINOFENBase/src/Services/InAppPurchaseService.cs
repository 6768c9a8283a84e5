/*
 * Checks through the platform billing handler whether the product named by the
 * InAppPurchaseProductId resource is held as an active subscription.
 */
using System.Threading.Tasks;
using Plugin.InAppBilling.Abstractions;
using Prism.Services;
using Xamarin.Forms;

namespace BRINOFEN.Base.Services
{
    public partial class InAppPurchaseService
    {
        public InAppPurchaseService()
        {
                
        }

        public async Task<bool> WasItemPurchasedAndStillActive()
        {
            var handler = DependencyService.Get<IInAppBillingHandler>();
            var productId = (string)(Application.Current.Resources["InAppPurchaseProductId"]);
            var purchaseItem = await handler.WasItemPurchased(productId);
            // No purchase, or an unknown AutoRenewing value, counts as not active.
            return purchaseItem != null && (purchaseItem.AutoRenewing ?? false);
        }

    }
}
