/*
 * Represents a PDF article node that shows its stored file in a custom PDF web view and turns taps
 * on numbered links into carousel moves. LoadSelf looks up the file path by Id. The link handler
 * publishes a zero-based index through the event aggregator, so the three-argument constructor
 * must be used before any link is tapped.
 */
using System;
using System.Linq;

using Xamarin.Forms;

using Prism.Events;
using Prism.Services;

using BRINOFEN.Base.Infrastructure;
using BRINOFEN.Base.Events;
using BRINOFEN.Base.Services.Interfaces;

using BRINOFEN.Base.CustomRenderers;

namespace BRINOFEN.Base.Models
{
    public class  ArticlePdf : NodeBase
    {
        IEventAggregator _eventAggregator;
        IFileAccessService _fileAccessService;
        
        public ArticlePdf()
        {
        }

        public ArticlePdf(string id) : this()
        {
            this.Id = id;
        }

        public ArticlePdf(string id, IEventAggregator eventAggregator, IFileAccessService fileAccessService)
        {
            this.Id = id;
            _eventAggregator = eventAggregator;
            _fileAccessService = fileAccessService;
        }

        public string Name { get; set; }
        public string Summary { get; set; }
        public string PdfFileLocation { get; set; }

        public override View LoadSelf()
        {
            string path = MXRepo.Repository.GetContentPathForArticlePdf(Id);
            MXCustomPdfWebView pdfView = new MXCustomPdfWebView() { Uri = path, HorizontalOptions = LayoutOptions.FillAndExpand, VerticalOptions = LayoutOptions.FillAndExpand };
            pdfView.LinkClickedEvent += (args) =>
            {
                if(String.IsNullOrWhiteSpace(args.Link))
                {
                    return;
                }

                // Only the last path segment counts: .../pages/3 parses to 3 and publishes index
                // 2. A non-numeric segment publishes nothing, and a segment of 0 publishes -1.
                string lastPart = args.Link.Split('/').Last();
                int carouselIndex = -1;
                if (Int32.TryParse(lastPart, out carouselIndex))
                {
                    carouselIndex--;
                    _eventAggregator.GetEvent<SetCarouselPositionByIndexEvent>().Publish(carouselIndex);
                }
            };

            return pdfView;
        }
    }
}
