// Stand-in for Prism.Forms: INavigationParameters / NavigationParameters, the parameters a
// navigation hands to the pages and view models it reaches (see Prism.Common.ParametersBase).
using System.Collections.Generic;
using Prism.Common;

namespace Prism.Navigation
{
    public interface INavigationParameters : IEnumerable<KeyValuePair<string, object>>
    {
        object this[string key] { get; }
        int Count { get; }
        IEnumerable<string> Keys { get; }
        IEnumerable<object> Values { get; }
        void Add(string key, object value);
        bool ContainsKey(string key);
        T GetValue<T>(string key);
    }

    public class NavigationParameters : ParametersBase, INavigationParameters
    {
        public NavigationParameters()
        {
        }

        public NavigationParameters(string query) : base(query)
        {
        }
    }
}
