// Stand-in for Plugin.InAppBilling: a store where nothing has been bought and nothing can be
// bought. It prints what the app asked for. Only a test may record a purchase, through
// InAppBillingImplementation.TestPurchases.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Plugin.InAppBilling.Abstractions;

namespace Plugin.InAppBilling
{
    public static class CrossInAppBilling
    {
        public static bool IsSupported => true;

        public static IInAppBilling Current { get; } = new InAppBillingImplementation();
    }

    public class InAppBillingImplementation : IInAppBilling
    {
        /// <summary>
        /// TEST HOOK ONLY: purchases the stand-in store reports as already made. Empty unless a
        /// test fills it (the app never writes it). GetPurchasesAsync returns these, and
        /// PurchaseAsync returns the one whose ProductId matches. Lock on the list when changing
        /// it from a test that runs in parallel with the app.
        /// </summary>
        public static List<InAppBillingPurchase> TestPurchases { get; } = new List<InAppBillingPurchase>();

        public Task<bool> ConnectAsync(ItemType itemType = ItemType.InAppPurchase)
        {
            return Task.FromResult(true);
        }

        public Task DisconnectAsync()
        {
            return Task.CompletedTask;
        }

        public Task<IEnumerable<InAppBillingProduct>> GetProductInfoAsync(ItemType itemType, params string[] productIds)
        {
            Console.WriteLine("[billing] asked for product info (" + itemType + "): " + string.Join(", ", productIds ?? new string[0])
                + " -> the stand-in store lists no products");
            return Task.FromResult<IEnumerable<InAppBillingProduct>>(new InAppBillingProduct[0]);
        }

        public Task<IEnumerable<InAppBillingPurchase>> GetPurchasesAsync(ItemType itemType)
        {
            IEnumerable<InAppBillingPurchase> purchases;
            lock (TestPurchases)
            {
                purchases = TestPurchases.ToList();
            }

            return Task.FromResult(purchases);
        }

        public async Task<InAppBillingPurchase> PurchaseAsync(string productId, ItemType itemType, string payload, IInAppBillingVerifyPurchase verifyPurchase = null)
        {
            InAppBillingPurchase purchase;
            lock (TestPurchases)
            {
                purchase = TestPurchases.FirstOrDefault(p => p.ProductId == productId);
            }

            Console.WriteLine("[billing] asked to buy \"" + productId + "\" (" + itemType + ")"
                + (purchase == null ? " -> not bought" : " -> purchase set by the test"));

            if (purchase != null && verifyPurchase != null && !await verifyPurchase.VerifyPurchase(purchase))
            {
                return null;
            }

            return purchase;
        }
    }
}
