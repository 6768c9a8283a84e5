using System.Threading.Tasks;
using Plugin.InAppBilling.Abstractions;

namespace BRINOFEN.Base.Services
{
    /// <summary>
    /// The platform's store: what the user has bought.
    /// </summary>
    public interface IInAppBillingHandler
    {
        /// <summary>
        /// The purchase of the product, or null when it was not bought.
        /// </summary>
        Task<InAppBillingPurchase> WasItemPurchased(string productId);
    }
}
