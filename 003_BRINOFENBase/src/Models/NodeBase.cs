using System;
using System.Globalization;

using Xamarin.Forms;

using BRINOFEN.Base.Models.Content;

namespace BRINOFEN.Base.Models
{
    public abstract class NodeBase: IContentNode, IContent
    {
        public string Id { get; set; }
        public bool IsFreeContent { get => true; set => _isFreeContent = true; }
        public string PublishedDate { get; set; }
        public DateTime PublishedDateTime { get => DateTime.ParseExact(PublishedDate, "yyyy-MM-dd HH:mm:ss.fff", CultureInfo.InvariantCulture); }
        bool _isFreeContent = false;

        protected NodeBase ()
        {
        }

        public abstract View LoadSelf();
    }
}
