using System.Collections.Generic;
using Xamarin.Forms;

namespace BRINOFEN.Base.Models
{
    /// <summary>
    /// The page of a widget layout (the Widget row that a WidgetLayout row points at): the views of
    /// the layout's widgets, one under the other, in a scrolling page.
    /// </summary>
    public class WidgetsContainer : NodeBase
    {
        readonly List<View> _views;
        View _page;

        /// <param name="views">The widgets' views, in the layout's order.</param>
        /// <param name="contentRepository">Not needed: the widgets have read their data already.</param>
        public WidgetsContainer(List<View> views, Repository contentRepository)
        {
            _views = views ?? new List<View>();
        }

        /// <summary>Builds the page once; later calls give the same page, as a view has one parent.</summary>
        public override View LoadSelf()
        {
            if (_page != null)
            {
                return _page;
            }

            var stack = new StackLayout
            {
                Spacing = 0,
                BackgroundColor = (Color)Application.Current.Resources["widgetContainerBackgroundColor"]
            };

            foreach (var view in _views)
            {
                stack.Children.Add(view);
            }

            _page = new ScrollView { Content = stack };
            return _page;
        }
    }
}
