using System.Collections.Generic;
using System.Threading.Tasks;
using BRINOFEN.Base.Models.Analytic;

namespace BRINOFEN.Base.Services.Interfaces
{
    /// <summary>
    /// Interface IAnalytics
    /// </summary>
    public interface IAnalytics
    {
        /// <summary>
        /// Logs the custom event.
        /// </summary>
        /// <param name="firebaseEvent">The firebase event.</param>
        void LogCustomEvent(AnalyticsEvent firebaseEvent);

        /// <summary>
        /// Pushes the event.
        /// </summary>
        /// <param name="firebaseEvent">The firebase event.</param>
        void PushEvent(AnalyticsEvent firebaseEvent);

        /// <summary>
        /// Pushes the navigation event.
        /// </summary>
        /// <param name="firebaseEvent">The firebase event.</param>
        void PushNavigationEvent(AnalyticsEvent firebaseEvent);

        /// <summary>
        /// Pushes the login event.
        /// </summary>
        /// <param name="firebaseEvent">The firebase event.</param>
        void PushLoginEvent(AnalyticsEvent firebaseEvent);

        /// <summary>
        /// Pushes the search event.
        /// </summary>
        /// <param name="firebaseEvent">The firebase event.</param>
        void PushSearchEvent(AnalyticsEvent firebaseEvent);

        /// <summary>
        /// Sets the user property.
        /// </summary>
        /// <param name="firebaseEvent">The firebase event.</param>
        void SetUserProperty(AnalyticsEvent firebaseEvent);

        void UpdateLoginId(bool signedOut);

        Dictionary<string, string> SystemProperties(string userId);

        Task TrackAnalyticEvent(string eventId, string eventName, Dictionary<string, string> properties, bool isScreenView);
    }
}
