// Stand-in for Plugin.StoreReview (and .Abstractions): there is no app store here, so it prints
// which store page the app asked to open.
using System;
using Plugin.StoreReview.Abstractions;

namespace Plugin.StoreReview.Abstractions
{
    public interface IStoreReview
    {
        /// <summary>Opens the store's page for writing a review of the app.</summary>
        void OpenStoreReviewPage(string appId);

        /// <summary>Opens the store's listing of the app.</summary>
        void OpenStoreListing(string appId);
    }
}

namespace Plugin.StoreReview
{
    public static class CrossStoreReview
    {
        public static IStoreReview Current { get; } = new StoreReviewImplementation();
    }

    public class StoreReviewImplementation : IStoreReview
    {
        public void OpenStoreReviewPage(string appId)
        {
            Console.WriteLine("[store] asked to open the review page of app \"" + appId + "\"");
        }

        public void OpenStoreListing(string appId)
        {
            Console.WriteLine("[store] asked to open the store listing of app \"" + appId + "\"");
        }
    }
}
