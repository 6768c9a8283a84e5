// Stand-in for Plugin.InAppBilling.Abstractions: the billing interface and the product, purchase,
// error and item-type types the app uses.
using System;
using System.Collections.Generic;
using System.Threading.Tasks;

namespace Plugin.InAppBilling.Abstractions
{
    public enum ItemType
    {
        InAppPurchase = 0,
        Subscription = 1,
    }

    public enum PurchaseState
    {
        Purchased = 0,
        Canceled = 1,
        Refunded = 2,
        Pending = 3,
        Unknown = 4,
    }

    public enum PurchaseError
    {
        BillingUnavailable = 0,
        DeveloperError = 1,
        ItemUnavailable = 2,
        GeneralError = 3,
        UserCancelled = 4,
        AppStoreUnavailable = 5,
        PaymentNotAllowed = 6,
        PaymentInvalid = 7,
        InvalidProduct = 8,
    }

    public class InAppBillingPurchaseException : Exception
    {
        public InAppBillingPurchaseException(PurchaseError error, string message = null, Exception inner = null)
            : base(message ?? "Billing error: " + error, inner)
        {
            PurchaseError = error;
        }

        public PurchaseError PurchaseError { get; }
    }

    /// <summary>A product as the store describes it.</summary>
    public class InAppBillingProduct
    {
        public string ProductId { get; set; }
        public string Name { get; set; }
        public string Description { get; set; }
        public string LocalizedPrice { get; set; }
        public string CurrencyCode { get; set; }
    }

    /// <summary>A purchase the store knows of.</summary>
    public class InAppBillingPurchase
    {
        public string Id { get; set; }
        public string ProductId { get; set; }
        public string PurchaseToken { get; set; }
        public PurchaseState State { get; set; }
        public DateTime TransactionDateUtc { get; set; }

        /// <summary>Whether a subscription renews by itself; null when the store does not say.</summary>
        public bool? AutoRenewing { get; set; }
    }

    /// <summary>Optional check of a purchase's signed data before PurchaseAsync hands it back.</summary>
    public interface IInAppBillingVerifyPurchase
    {
        Task<bool> VerifyPurchase(InAppBillingPurchase purchase);
    }

    public interface IInAppBilling
    {
        Task<bool> ConnectAsync(ItemType itemType = ItemType.InAppPurchase);

        Task DisconnectAsync();

        Task<IEnumerable<InAppBillingProduct>> GetProductInfoAsync(ItemType itemType, params string[] productIds);

        /// <summary>The purchases the store holds for this user; empty when none.</summary>
        Task<IEnumerable<InAppBillingPurchase>> GetPurchasesAsync(ItemType itemType);

        /// <summary>Buys the product; null when nothing was bought.</summary>
        Task<InAppBillingPurchase> PurchaseAsync(string productId, ItemType itemType, string payload, IInAppBillingVerifyPurchase verifyPurchase = null);
    }
}
