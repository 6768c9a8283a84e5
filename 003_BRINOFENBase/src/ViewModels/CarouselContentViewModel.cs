/*
 * Builds the pages of a featured-article carousel from application resources. SetupData checks the
 * keys FeatArt_1 through FeatArt_9 and then FeatArt_Generic, in that order. A NodeBase is added
 * for each key that exists and names an article in the local article repository whose PublishEnd
 * is false; its remote image URI is derived from the article id. The collected entries become
 * Pages.
 */
using FFImageLoading.Forms;
using BRINOFEN.Base.Infrastructure;
using BRINOFEN.Base.Models;
using BRINOFEN.Base.Services;
using BRINOFEN.Base.Services.Services;
using Prism.Mvvm;
using Prism.Navigation;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Threading.Tasks;
using Xamarin.Forms;

namespace BRINOFEN.Base.ViewModels
{
    public partial class CarouselContentViewModel : BindableBase
    {
        public CarouselContentViewModel()
        {
            // SetupData contains no await, so it runs to completion here and Pages is set before
            // the constructor returns; the returned task is discarded.
            SetupData();
        }

        private int position;
        public int Position
        {
            get { return position; }
            // Change notification goes through BindableBase's PropertyChanged, the event bindings
            // listen to, and only when the value changes.
            set
            {
                SetProperty(ref position, value);
            }
        }

        /// <summary>
        /// Assigned once, at the end of SetupData, rather than filled item by item.
        /// </summary>
        public ObservableCollection<NodeBase> Pages { get; set; }

        public async Task SetupData()
        {
            // Entries are gathered in a plain list first, so Pages is created in one step with its
            // final order.
            List<NodeBase> pages = new List<NodeBase>();
            HttpService httpService = new HttpService(null);

            // One article repository instance, created per SetupData call, serves all ten lookups.
            var mxInternalDatabase = new MXArticleRepository();

            // The entry is added only when the key exists and the lookup returns an article whose
            // PublishEnd is false. A null article makes the ?. expression null, which is not equal
            // to false, so that slot is skipped, as is an article with PublishEnd true.
            if (Application.Current.Resources.ContainsKey("FeatArt_1") && mxInternalDatabase.GetArticleById((string)Application.Current.Resources["FeatArt_1"])?.PublishEnd == false)
            {
                // Template and search index are the same for every slot and only ImageUri differs.
                // Title, Subtitle and Snippet hold fixed text, and ImageUriLocal names a local
                // image resource.
                NodeBase loadingImage = new NodeBase()
                {
                    _template = "templateitem1",
                    _searchIndex = "activity1node1",
                    ImageUriLocal = "blueloadingscreen",
                    ImageUri = (string)Application.Current.Resources["FeatArt_1"] != null
                    ? MXConstants.CAROUSEL_TOPIC_BY_URI.Replace("[placeholder]", (string)Application.Current.Resources["FeatArt_1"])
                    : "nanana",
                    Title = "Missing Title",
                    Subtitle = "Missing Subtitle",
                    Snippet = "Missing Snippet"
                };
                // Appending in key order sets each entry's position: if only FeatArt_2 and
                // FeatArt_5 qualify, FeatArt_2's entry is at index 0 and FeatArt_5's at index 1.
                pages.Add(loadingImage);

            }

            // Same test as the first slot, read from FeatArt_2.
            if (Application.Current.Resources.ContainsKey("FeatArt_2") && mxInternalDatabase.GetArticleById((string)Application.Current.Resources["FeatArt_2"])?.PublishEnd == false)
            {
                // ImageUri is CAROUSEL_TOPIC_BY_URI with its "[placeholder]" token replaced by the
                // resource value, so each featured id yields its own URI.
                NodeBase loadingImage = new NodeBase()
                {
                    _template = "templateitem1",
                    _searchIndex = "activity1node1",
                    ImageUriLocal = "blueloadingscreen",
                    ImageUri = (string)Application.Current.Resources["FeatArt_2"] != null
                    ? MXConstants.CAROUSEL_TOPIC_BY_URI.Replace("[placeholder]", (string)Application.Current.Resources["FeatArt_2"])
                    : "nanana",
                    Title = "Missing Title",
                    Subtitle = "Missing Subtitle",
                    Snippet = "Missing Snippet"
                };
                pages.Add(loadingImage);
            }

            // Third slot; each later block repeats the check and the NodeBase shape with only the
            // key changed.
            if (Application.Current.Resources.ContainsKey("FeatArt_3") && mxInternalDatabase.GetArticleById((string)Application.Current.Resources["FeatArt_3"])?.PublishEnd == false)
            {
                NodeBase loadingImage = new NodeBase()
                {
                    _template = "templateitem1",
                    _searchIndex = "activity1node1",
                    ImageUriLocal = "blueloadingscreen",
                    ImageUri = (string)Application.Current.Resources["FeatArt_3"] != null
                    ? MXConstants.CAROUSEL_TOPIC_BY_URI.Replace("[placeholder]", (string)Application.Current.Resources["FeatArt_3"])
                    : "nanana",
                    Title = "Missing Title",
                    Subtitle = "Missing Subtitle",
                    Snippet = "Missing Snippet"
                };
                pages.Add(loadingImage);
            }

            // FeatArt_4 is checked on its own; a missing or ineligible earlier slot does not stop
            // later ones.
            if (Application.Current.Resources.ContainsKey("FeatArt_4") && mxInternalDatabase.GetArticleById((string)Application.Current.Resources["FeatArt_4"])?.PublishEnd == false)
            {
                NodeBase loadingImage = new NodeBase()
                {
                    _template = "templateitem1",
                    _searchIndex = "activity1node1",
                    ImageUriLocal = "blueloadingscreen",
                    ImageUri = (string)Application.Current.Resources["FeatArt_4"] != null
                    ? MXConstants.CAROUSEL_TOPIC_BY_URI.Replace("[placeholder]", (string)Application.Current.Resources["FeatArt_4"])
                    : "nanana",
                    Title = "Missing Title",
                    Subtitle = "Missing Subtitle",
                    Snippet = "Missing Snippet"
                };
                pages.Add(loadingImage);
            }

            // The key check comes first and && short-circuits, so the article lookup never runs
            // for an absent key.
            if (Application.Current.Resources.ContainsKey("FeatArt_5") && mxInternalDatabase.GetArticleById((string)Application.Current.Resources["FeatArt_5"])?.PublishEnd == false)
            {
                NodeBase loadingImage = new NodeBase()
                {
                    _template = "templateitem1",
                    _searchIndex = "activity1node1",
                    ImageUriLocal = "blueloadingscreen",
                    ImageUri = (string)Application.Current.Resources["FeatArt_5"] != null
                    ? MXConstants.CAROUSEL_TOPIC_BY_URI.Replace("[placeholder]", (string)Application.Current.Resources["FeatArt_5"])
                    : "nanana",
                    Title = "Missing Title",
                    Subtitle = "Missing Subtitle",
                    Snippet = "Missing Snippet"
                };
                pages.Add(loadingImage);
            }

            // If two keys hold the same id, two identical entries are produced, since nothing
            // removes repeats.
            if (Application.Current.Resources.ContainsKey("FeatArt_6") && mxInternalDatabase.GetArticleById((string)Application.Current.Resources["FeatArt_6"])?.PublishEnd == false)
            {
                NodeBase loadingImage = new NodeBase()
                {
                    _template = "templateitem1",
                    _searchIndex = "activity1node1",
                    ImageUriLocal = "blueloadingscreen",
                    ImageUri = (string)Application.Current.Resources["FeatArt_6"] != null
                    ? MXConstants.CAROUSEL_TOPIC_BY_URI.Replace("[placeholder]", (string)Application.Current.Resources["FeatArt_6"])
                    : "nanana",
                    Title = "Missing Title",
                    Subtitle = "Missing Subtitle",
                    Snippet = "Missing Snippet"
                };
                pages.Add(loadingImage);
            }

            // The repository is consulted only to decide inclusion; no article field other than
            // PublishEnd reaches the entry.
            if (Application.Current.Resources.ContainsKey("FeatArt_7") && mxInternalDatabase.GetArticleById((string)Application.Current.Resources["FeatArt_7"])?.PublishEnd == false)
            {
                NodeBase loadingImage = new NodeBase()
                {
                    _template = "templateitem1",
                    _searchIndex = "activity1node1",
                    ImageUriLocal = "blueloadingscreen",
                    ImageUri = (string)Application.Current.Resources["FeatArt_7"] != null
                    ? MXConstants.CAROUSEL_TOPIC_BY_URI.Replace("[placeholder]", (string)Application.Current.Resources["FeatArt_7"])
                    : "nanana",
                    Title = "Missing Title",
                    Subtitle = "Missing Subtitle",
                    Snippet = "Missing Snippet"
                };
                pages.Add(loadingImage);
            }

            // The ImageUri null test runs only after the key and article checks have passed, and
            // it reads the same resource value the lookup used.
            if (Application.Current.Resources.ContainsKey("FeatArt_8") && mxInternalDatabase.GetArticleById((string)Application.Current.Resources["FeatArt_8"])?.PublishEnd == false)
            {
                NodeBase loadingImage = new NodeBase()
                {
                    _template = "templateitem1",
                    _searchIndex = "activity1node1",
                    ImageUriLocal = "blueloadingscreen",
                    ImageUri = (string)Application.Current.Resources["FeatArt_8"] != null
                    ? MXConstants.CAROUSEL_TOPIC_BY_URI.Replace("[placeholder]", (string)Application.Current.Resources["FeatArt_8"])
                    : "nanana",
                    Title = "Missing Title",
                    Subtitle = "Missing Subtitle",
                    Snippet = "Missing Snippet"
                };
                pages.Add(loadingImage);
            }

            // FeatArt_9 is the last numbered key checked; no higher numbers are read.
            if (Application.Current.Resources.ContainsKey("FeatArt_9") && mxInternalDatabase.GetArticleById((string)Application.Current.Resources["FeatArt_9"])?.PublishEnd == false)
            {
                NodeBase loadingImage = new NodeBase()
                {
                    _template = "templateitem1",
                    _searchIndex = "activity1node1",
                    ImageUriLocal = "blueloadingscreen",
                    ImageUri = (string)Application.Current.Resources["FeatArt_9"] != null
                    ? MXConstants.CAROUSEL_TOPIC_BY_URI.Replace("[placeholder]", (string)Application.Current.Resources["FeatArt_9"])
                    : "nanana",
                    Title = "Missing Title",
                    Subtitle = "Missing Subtitle",
                    Snippet = "Missing Snippet"
                };
                pages.Add(loadingImage);
            }

            // The generic slot is checked last, so when it qualifies its entry comes after every
            // numbered one.
            if (Application.Current.Resources.ContainsKey("FeatArt_Generic") && mxInternalDatabase.GetArticleById((string)Application.Current.Resources["FeatArt_Generic"])?.PublishEnd == false)
            {
                NodeBase loadingImage = new NodeBase()
                {
                    _template = "templateitem1",
                    _searchIndex = "activity1node1",
                    ImageUriLocal = "blueloadingscreen",
                    ImageUri = (string)Application.Current.Resources["FeatArt_Generic"] != null
                    ? MXConstants.CAROUSEL_TOPIC_BY_URI.Replace("[placeholder]", (string)Application.Current.Resources["FeatArt_Generic"])
                    : "nanana",
                    Title = "Missing Title",
                    Subtitle = "Missing Subtitle",
                    Snippet = "Missing Snippet"
                };
                pages.Add(loadingImage);
            }

            // If no key qualifies, Pages becomes an empty collection rather than null.
            Pages = new ObservableCollection<NodeBase>(pages);
        }
    }
}
