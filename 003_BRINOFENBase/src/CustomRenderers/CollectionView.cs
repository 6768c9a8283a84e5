using System.Collections.Generic;
using BRINOFEN.Base.Models.Templates;
using FFImageLoading.Forms;
using Xamarin.Forms;

namespace BRINOFEN.Base.CustomRenderers
{
    /// <summary>
    /// The list of a CollectionViewWidget: one row a TemplateWidgetNode (cover, folder name, title,
    /// summary and date); selecting a row raises ItemSelected with the node.
    /// </summary>
    public class CollectionView : ListView
    {
        public CollectionView() : base(ListViewCachingStrategy.RetainElement)
        {
            SeparatorVisibility = SeparatorVisibility.None;
            ItemTemplate = new DataTemplate(CreateCell);
        }

        /// <summary>The widget's cell type: "Issue" (covers of issues), "Feed" or an article list.</summary>
        public string CellType { get; set; }

        /// <summary>The height of a row.</summary>
        public int CellHeight
        {
            get => RowHeight;
            set => RowHeight = value;
        }

        /// <summary>A cover's height as a share of its width.</summary>
        public float ImageAspect { get; set; }

        public List<TemplateWidgetNode> Items
        {
            get => ItemsSource as List<TemplateWidgetNode>;
            set => ItemsSource = value;
        }

        ViewCell CreateCell()
        {
            var image = new CachedImage { Aspect = Aspect.AspectFill, HeightRequest = 200 * ImageAspect };
            image.SetBinding(CachedImage.SourceProperty, nameof(TemplateWidgetNode.ImagePath));

            var parent = new Label { FontSize = 12 };
            parent.SetBinding(Label.TextProperty, nameof(TemplateWidgetNode.ParentName));
            var title = new Label { FontSize = 18, FontAttributes = FontAttributes.Bold };
            title.SetBinding(Label.TextProperty, nameof(TemplateWidgetNode.Title));
            var subTitle = new Label { FontSize = 14, MaxLines = 3, LineBreakMode = LineBreakMode.TailTruncation };
            subTitle.SetBinding(Label.TextProperty, nameof(TemplateWidgetNode.SubTitle));
            var date = new Label { FontSize = 12 };
            date.SetBinding(Label.TextProperty, nameof(TemplateWidgetNode.PublishedDate));

            return new ViewCell
            {
                View = new StackLayout
                {
                    Padding = new Thickness(15, 5),
                    Children = { image, parent, title, subTitle, date }
                }
            };
        }
    }
}
