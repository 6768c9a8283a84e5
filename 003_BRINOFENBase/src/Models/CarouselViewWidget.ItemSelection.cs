/*
 * Turns a selection or tap on the article carousel into navigation. At the top level, the chosen
 * item's id must pass the authorization helper before the app navigates to the carousel page with
 * that article. Deeper levels only publish a menu-tap event. Both handlers defer their work to the
 * main thread.
 */
using System;
using System.Linq;
using System.Threading.Tasks;
using BRINOFEN.Base.CustomRenderers;
using BRINOFEN.Base.Infrastructure;
using BRINOFEN.Base.Events;
using BRINOFEN.Base.Messages;
using BRINOFEN.Base.Models.Templates;
using BRINOFEN.Base.Services;
using BRINOFEN.Base.Services.Interfaces;
using Prism.Events;
using Prism.Navigation;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;

namespace BRINOFEN.Base.Models
{
    public partial class CarouselViewWidget : WidgetBase, IAuthorizableContent
    {
        // The carousel lists articles at the top of a home page, so it stays at level 0.
        int currentLevel;

        void OnSelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            if (currentLevel == 0)
            {
                // A cleared selection has no first item, so carouselItem is null and the id check
                // below returns.
                var carouselItem = (TemplateWidgetNode)e.CurrentSelection.FirstOrDefault();
                if (string.IsNullOrEmpty(carouselItem?.Id))
                    return;

                // The work is queued and then marshalled back to the UI thread, so authorization
                // and navigation run after this handler has returned rather than inside it.
                Task.Run(() =>
                {
                    Device.BeginInvokeOnMainThread(async () =>
                    {
                        var isAuthorized = await HandleUserAuthorizationAsync(carouselItem.Id);
                        if (!isAuthorized)
                            return;

                        // The leading slash makes this an absolute Prism path that rebuilds the
                        // page stack, and the article id travels as the goToarticleId query value.
                        await _navigationService.NavigateAsync($"/MXMasterDetailPage/BaseNavigationPage/MasterCarousel?goToarticleId={carouselItem.Id}");
                    });
                });
            }
            else
            {
                // A cleared selection stops here, as it does at the top level.
                if (string.IsNullOrEmpty(((TemplateWidgetNode)e.CurrentSelection.FirstOrDefault())?.Id))
                    return;

                var message = new ItemTappedMessage
                {
                    NodeId = ((TemplateWidgetNode)e.CurrentSelection.FirstOrDefault()).Id
                };

                // Unlike the top level, this path publishes the node id without any authorization
                // check and leaves the handling to subscribers.
                _eventAggregator.GetEvent<MenuItemTappedEvent>().Publish(message);
            }
        }

        void OnCarouselViewTapped(object sender, EventArgs e)
        {
            var carouselView = sender as Xamarin.Forms.CarouselView;

            Device.BeginInvokeOnMainThread(async () =>
            {
                // The count check runs before the item lookup, so a tap on an empty or unbound
                // carousel never uses Position.
                if (carouselView == null || carouselView.ItemsSource == null || IEnumerableExtensions.GetCount(carouselView.ItemsSource) == 0)
                    return;

                // A tap reads the item at the current Position rather than a selection; for
                // example, Position 2 picks the third item of ItemsSource.
                var carouselItem = (TemplateWidgetNode)IEnumerableExtensions.GetItem(carouselView.ItemsSource, carouselView.Position);

                var isAuthorized = await HandleUserAuthorizationAsync(carouselItem.Id);
                if (!isAuthorized)
                    return;

                await _navigationService.NavigateAsync($"/MXMasterDetailPage/BaseNavigationPage/MasterCarousel?goToarticleId={carouselItem.Id}");
            });
        }

        async Task<bool> HandleUserAuthorizationAsync(string nodeId)
        {
            // A fresh AuthService is built per call from the widget's injected services, and a
            // false result stops both handlers before they navigate.
            var authService = new AuthService(_contentRepository, _eventAggregator, _navigationService, _dialogService, _errorLog);
            return await authService.HandleUserAuthorizationAsync(nodeId);
        }
    }
}
