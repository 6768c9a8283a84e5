/*
 * Clicking a node in the custom grid runs an authorization check first. If it passes, a navigation
 * message to the node's parent folder is published, keeping the clicked node as the position
 * target. A second event then syncs the carousel to that same node.
 */
using System;
using System.Threading.Tasks;
using BRINOFEN.Base.Messages;
using BRINOFEN.Base.Services;
using Prism.Navigation;
using Xamarin.Forms;
using BRINOFEN.Base.Events;
using BRINOFEN.Base.Services.Interfaces;

namespace BRINOFEN.Base.Models
{
    public partial class CustomGridWidget : WidgetBase, IAuthorizableContent
    {
        async void NodeClicked(string nodeId)
        {
            if (await HandleUserAuthorizationAsync(nodeId))
            {
                // The parent folder id is looked up asynchronously. The title is left empty
                // instead of being read from the folder.
                ContentNavigationAndPositionMessage message = new ContentNavigationAndPositionMessage
                {
                    NodeId = await _contentRepository.GetParentFolderIdForNodeIdAsync(nodeId),
                    NodeTitle = "",
                    NodeIdForPosition = nodeId
                };
                _eventAggregator.GetEvent<ContentMenuNavigationAndPositionEvent>().Publish(message);
                // This event is published after the navigation message and carries the clicked
                // node id.
                _eventAggregator.GetEvent<SyncSelectedMenuItemToCarouselPosEvent>().Publish(nodeId);
            }
        }

        public async Task<bool> HandleUserAuthorizationAsync(string nodeId)
        {
            BRINOFEN.Base.Services.AuthService authService = new BRINOFEN.Base.Services.AuthService(_contentRepository, _eventAggregator, _navigationService, _dialogService, _errorLog);
            return await authService.HandleUserAuthorizationAsync(nodeId);
        }
    }
}
