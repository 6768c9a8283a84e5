// Stand-in for Prism.Forms: the key/value list behind NavigationParameters. Keys may repeat
// (the first match wins on lookup); a query string "a=1&b=2" (with or without a leading '?')
// is parsed into string values, split at the first '=' and URL-decoded.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;

namespace Prism.Common
{
    public abstract class ParametersBase : IEnumerable<KeyValuePair<string, object>>
    {
        readonly List<KeyValuePair<string, object>> _entries = new List<KeyValuePair<string, object>>();

        protected ParametersBase()
        {
        }

        protected ParametersBase(string query)
        {
            if (string.IsNullOrEmpty(query))
                return;

            if (query.StartsWith("?"))
                query = query.Substring(1);

            foreach (var part in query.Split('&'))
            {
                if (part.Length == 0)
                    continue;

                int equals = part.IndexOf('=');
                if (equals < 0)
                    Add(Decode(part), null);
                else
                    Add(Decode(part.Substring(0, equals)), Decode(part.Substring(equals + 1)));
            }
        }

        static string Decode(string text)
        {
            return Uri.UnescapeDataString(text);
        }

        public object this[string key]
        {
            get
            {
                foreach (var entry in _entries)
                    if (entry.Key == key)
                        return entry.Value;
                return null;
            }
        }

        public int Count => _entries.Count;

        public IEnumerable<string> Keys => _entries.Select(e => e.Key).ToList();

        public IEnumerable<object> Values => _entries.Select(e => e.Value).ToList();

        public void Add(string key, object value)
        {
            _entries.Add(new KeyValuePair<string, object>(key, value));
        }

        public bool ContainsKey(string key)
        {
            return _entries.Any(e => e.Key == key);
        }

        // The value under the key converted to T; default(T) when the key is missing.
        public T GetValue<T>(string key)
        {
            foreach (var entry in _entries)
                if (entry.Key == key)
                    return Convert<T>(entry.Value);
            return default(T);
        }

        static T Convert<T>(object value)
        {
            if (value == null)
                return default(T);
            if (value is T typed)
                return typed;

            var target = Nullable.GetUnderlyingType(typeof(T)) ?? typeof(T);
            if (target.IsEnum)
                return (T)Enum.Parse(target, value.ToString());
            return (T)System.Convert.ChangeType(value, target, System.Globalization.CultureInfo.InvariantCulture);
        }

        public IEnumerator<KeyValuePair<string, object>> GetEnumerator()
        {
            return _entries.GetEnumerator();
        }

        IEnumerator IEnumerable.GetEnumerator()
        {
            return GetEnumerator();
        }
    }
}
