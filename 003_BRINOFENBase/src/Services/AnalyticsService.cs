/*
 * Implements IAnalytics, registered with the Xamarin.Forms DependencyService through the assembly
 * attribute. Each logging method sends its event through Write with a kind label that tells the
 * calls apart. SystemProperties only builds a dictionary and writes nothing.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using BRINOFEN.Base.Models.Analytic;
using BRINOFEN.Base.Services.Interfaces;
using Xamarin.Forms;

[assembly: Dependency(typeof(BRINOFEN.Base.Services.AnalyticsService))]
namespace BRINOFEN.Base.Services
{
    /// <summary>
    /// Records the app's analytics events. No analytics backend is reachable here, so each event
    /// is written to the console (a stand-in, named in README.md).
    /// </summary>
    public class AnalyticsService : IAnalytics
    {
        static void Write(string kind, AnalyticsEvent analyticsEvent)
        {
            // Null-conditional reads keep a null event from throwing and leave blanks instead; for
            // example, kind "login" with name "sign_in", key "k" and value "v" prints "[analytics]
            // login sign_in k=v".
            Console.WriteLine($"[analytics] {kind} {analyticsEvent?.EventName} {analyticsEvent?.Key}={analyticsEvent?.Value}");
        }

        public void LogCustomEvent(AnalyticsEvent firebaseEvent) => Write("custom", firebaseEvent);

        public void PushEvent(AnalyticsEvent firebaseEvent) => Write("event", firebaseEvent);

        public void PushNavigationEvent(AnalyticsEvent firebaseEvent) => Write("navigation", firebaseEvent);

        public void PushLoginEvent(AnalyticsEvent firebaseEvent) => Write("login", firebaseEvent);

        public void PushSearchEvent(AnalyticsEvent firebaseEvent) => Write("search", firebaseEvent);

        public void SetUserProperty(AnalyticsEvent firebaseEvent) => Write("user", firebaseEvent);

        /// <summary>
        /// A sign-out sends an empty id; otherwise a new Repository is created on each call to look
        /// up the current user's id.
        /// </summary>
        public void UpdateLoginId(bool signedOut)
        {
            Write("user", new AnalyticsEvent
            {
                Key = AnalyticsAttributesName.USER_AUTH_ID,
                Value = signedOut ? string.Empty : new Repository().GetCurrentUserId()
            });
        }

        public Dictionary<string, string> SystemProperties(string userId)
        {
            // A null userId becomes an empty string, and the time is taken in UTC at the moment of
            // the call.
            return new Dictionary<string, string>
            {
                { AnalyticsAttributesName.USER_AUTH_ID, userId ?? string.Empty },
                { "platform", Device.RuntimePlatform },
                { "time_utc", DateTime.UtcNow.ToString("yyyy-MM-dd HH:mm:ss") }
            };
        }

        public Task TrackAnalyticEvent(string eventId, string eventName, Dictionary<string, string> properties, bool isScreenView)
        {
            // Null properties become an empty list, so the event never carries a null parameter
            // list.
            Write(isScreenView ? "screen" : "event", new AnalyticsEvent
            {
                Key = eventId,
                EventName = eventName,
                EventParametersAndValues = properties?.ToList() ?? new List<KeyValuePair<string, string>>()
            });

            // The work is synchronous, so an already completed task is returned.
            return Task.CompletedTask;
        }
    }
}
