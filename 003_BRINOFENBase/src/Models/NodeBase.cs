/*
 * Base content node holding the id, the publish date and the carousel display fields shared by
 * article types. Its LoadSelf is overridden by subclasses to build their view, and by default
 * returns an empty ContentView.
 */
using System;
using System.Globalization;

using Xamarin.Forms;

using BRINOFEN.Base.Models.Content;

namespace BRINOFEN.Base.Models
{
    public class NodeBase: IContentNode, IContent
    {
        public string Id { get; set; }
        public bool IsFreeContent { get => true; set => _isFreeContent = true; }
        public string PublishedDate { get; set; }
        /// <summary>
        /// Blank text gives default(DateTime); text not matching yyyy-MM-dd HH:mm:ss.fff in the
        /// invariant culture throws FormatException.
        /// </summary>
        public DateTime PublishedDateTime { get => string.IsNullOrWhiteSpace(PublishedDate) ? new DateTime() : DateTime.ParseExact(PublishedDate, "yyyy-MM-dd HH:mm:ss.fff", CultureInfo.InvariantCulture); }
        bool _isFreeContent = false;

        public NodeBase ()
        {
        }

        // A featured-article slot of the carousel: its template, search index, texts and image.
        public string _template { get; set; }
        public string _searchIndex { get; set; }
        public string ImageUriLocal { get; set; }
        public string ImageUri { get; set; }
        public string Title { get; set; }
        public string Subtitle { get; set; }
        public string Snippet { get; set; }

        public virtual View LoadSelf() => new ContentView();
    }
}
