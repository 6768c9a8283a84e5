/*
 * Describes one analytics event: a name, a single key/value pair, a list of parameter pairs, and
 * one user-info key/value pair.
 */
using System.Collections.Generic;

namespace BRINOFEN.Base.Models.Analytic
{
    public class AnalyticsEvent
    {
        public AnalyticsEvent()
        {
        }

        public string EventName { get; set; }

        public string Key { get; set; }
        public string Value { get; set; }

        /// <summary>
        /// Null until assigned, since the empty constructor creates no list.
        /// </summary>
        public List<KeyValuePair<string, string>> EventParametersAndValues { get; set; }

        public string UserInfoKey { get; set; }
        public string UserInfoValue { get; set; }
    }
}
