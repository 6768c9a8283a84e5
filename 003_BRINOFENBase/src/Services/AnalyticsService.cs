using System;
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
            Console.WriteLine($"[analytics] {kind} {analyticsEvent?.EventName} {analyticsEvent?.Key}={analyticsEvent?.Value}");
        }

        public void LogCustomEvent(AnalyticsEvent firebaseEvent) => Write("custom", firebaseEvent);

        public void PushEvent(AnalyticsEvent firebaseEvent) => Write("event", firebaseEvent);

        public void PushNavigationEvent(AnalyticsEvent firebaseEvent) => Write("navigation", firebaseEvent);

        public void PushLoginEvent(AnalyticsEvent firebaseEvent) => Write("login", firebaseEvent);

        public void PushSearchEvent(AnalyticsEvent firebaseEvent) => Write("search", firebaseEvent);

        public void SetUserProperty(AnalyticsEvent firebaseEvent) => Write("user", firebaseEvent);
    }
}
