/*
 * Handles a selection in the collection widget by publishing navigation messages through the event
 * aggregator instead of navigating itself. The selected node must have a non-blank id and pass
 * authorization first. At the top level, the kind of message depends on the runtime platform, the
 * cell type and app resource flags. Below the top level, a menu-tap message carries only the id.
 */
using System;
using System.Linq;
using System.Threading.Tasks;
using BRINOFEN.Base.CustomRenderers;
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
	internal partial class CollectionViewWidget : WidgetBase, IAuthorizableContent
	{
		async void OnSelectionChanged(object sender, SelectedItemChangedEventArgs e)
		{
			// A blank or whitespace-only id ends the handler before any authorization is
			// attempted.
			if (e?.SelectedItem == null || string.IsNullOrWhiteSpace((e.SelectedItem as TemplateWidgetNode).Id))
				return;

			// Authorization is checked before the level branch, so every publish below, at any
			// level, needs it to succeed.
			var isAuthorized = await HandleUserAuthorizationAsync((e.SelectedItem as TemplateWidgetNode).Id);
			if (!isAuthorized)
				return;

			if (currentLevel == IDENTIFIER_LEVEL_ZERO)
			{
				// Only iOS and Android publish at the top level; on any other platform this branch
				// sends nothing.
				if (Device.RuntimePlatform == "iOS")
                {
                    // Feed cells send the position variant, whose NodeIdForPosition is the child
                    // of the selected node with the most recent date, as found by the repository.
                    if (sender is BRINOFEN.Base.CustomRenderers.CollectionView && (sender as BRINOFEN.Base.CustomRenderers.CollectionView).CellType == "Feed")
                    {
						var articleNavWithPositionMessage = new ContentNavigationAndPositionMessage
						{
							NodeId = (e.SelectedItem as TemplateWidgetNode).Id,
							NodeTitle = (e.SelectedItem as TemplateWidgetNode).Title,
							NodeIdForPosition = _contentRepository.GetChildIdWithMostRecentDate((e.SelectedItem as TemplateWidgetNode).Id)
						};

						_eventAggregator.GetEvent<ContentMenuNavigationAndPositionEvent>().Publish(articleNavWithPositionMessage);
					}
                    else
                    {
						var articleNavMessage = new ContentNavigationMessage
						{
							NodeId = (e.SelectedItem as TemplateWidgetNode).Id,
							NodeTitle = (e.SelectedItem as TemplateWidgetNode).Title
						};

						_eventAggregator.GetEvent<ContentMenuNavigationEvent>().Publish(articleNavMessage);

                        // The same message object is also sent on the carousel event when the app
                        // has several publications or the cell is an Issue cell.
                        if ((bool)Xamarin.Forms.Application.Current.Resources["HasMultiplePublications"] || (sender is BRINOFEN.Base.CustomRenderers.CollectionView && (sender as BRINOFEN.Base.CustomRenderers.CollectionView).CellType == "Issue"))
                        {
							_eventAggregator.GetEvent<CarouselContentNavigationEvent>().Publish(articleNavMessage);
						}
					}
				}
                else if (Device.RuntimePlatform == "Android")
                {
					// On Android the choice rests on a resource flag instead of the cell type. For
					// example, with the flag true and parent "NEWS" the position message is sent,
					// while parent "AEROSPACE" or a false flag gives the plain one.
					if ((bool)Xamarin.Forms.Application.Current.Resources["shouldHomeTemplateCellOpenArticle"] && !(e.SelectedItem as TemplateWidgetNode).ParentName.Contains("AEROSPACE"))
                    {
						var articleNavWithPositionMessage = new ContentNavigationAndPositionMessage
						{
							NodeId = (e.SelectedItem as TemplateWidgetNode).Id,
							NodeTitle = (e.SelectedItem as TemplateWidgetNode).Title,
							NodeIdForPosition = _contentRepository.GetChildIdWithMostRecentDate((e.SelectedItem as TemplateWidgetNode).Id)
						};

						_eventAggregator.GetEvent<ContentMenuNavigationAndPositionEvent>().Publish(articleNavWithPositionMessage);
					}
                    else
                    {
						var articleNavMessage = new ContentNavigationMessage
						{
							NodeId = (e.SelectedItem as TemplateWidgetNode).Id,
							NodeTitle = (e.SelectedItem as TemplateWidgetNode).Title
						};

						_eventAggregator.GetEvent<ContentMenuNavigationEvent>().Publish(articleNavMessage);

						// This applies the same carousel rule as on iOS, after the plain
						// navigation message.
						if ((bool)Xamarin.Forms.Application.Current.Resources["HasMultiplePublications"] || (sender is BRINOFEN.Base.CustomRenderers.CollectionView && (sender as BRINOFEN.Base.CustomRenderers.CollectionView).CellType == "Issue"))
						{
							_eventAggregator.GetEvent<CarouselContentNavigationEvent>().Publish(articleNavMessage);
						}
					}
				}
			}
			else
			{
				// Below the top level no platform, cell or resource checks apply, and only the
				// node id is sent.
				var message = new ItemTappedMessage
				{
					NodeId = (e.SelectedItem as TemplateWidgetNode).Id
				};

				_eventAggregator.GetEvent<MenuItemTappedEvent>().Publish(message);
			}
		}

		async Task<bool> HandleUserAuthorizationAsync(string nodeId)
		{
			// Each call creates a new AuthService from the widget's injected services and returns
			// its verdict for the node id.
			var authService = new AuthService(_contentRepository, _eventAggregator, _navigationService, _dialogService, _errorLog);
			return await authService.HandleUserAuthorizationAsync(nodeId);
		}

		async Task<bool> HandleUserAthenticationAsync(bool isFreeContent)
		{
			return true;
		}

		async Task<bool> HandleUserAuthorizationAsync(bool isFreeContent)
		{
			var user = _contentRepository.GetCurrentUser();
			if (user != null && user.IsAuthorized || isFreeContent)
			{
				return true;
			}
            else
            {
                var supportInAppPurchases = (bool)Xamarin.Forms.Application.Current.Resources["SupportInAppPurchases"];
                if (supportInAppPurchases)
                    await _navigationService.NavigateAsync("LoginWithInAppPurchasePage");
                else
				    await _navigationService.NavigateAsync("LoginPage");
            }
            return false;

		}
	}

}
