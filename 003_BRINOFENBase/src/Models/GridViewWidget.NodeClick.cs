/*
 * Clicking a grid node runs an authorization check first. If it passes, the node's parent folder
 * is looked up and a single event asks content navigation to open that folder, positioned at the
 * clicked node.
 */
using System;
using BRINOFEN.Base.Events;
using BRINOFEN.Base.Messages;
using System.Threading.Tasks;
using BRINOFEN.Base.Services;
using BRINOFEN.Base.Services.Interfaces;
using Prism.Navigation;
using Xamarin.Forms;

namespace BRINOFEN.Base.Models
{
    internal partial class GridViewWidget : WidgetBase, IAuthorizableContent
    {
        async void NodeClicked(string nodeId)
        {   
            //Check for user authentication and take the required action
            if( await HandleUserAuthorizationAsync(nodeId))
            {
                // This lookup is synchronous. The node must have a parent folder, because its Id
                // and Name are read directly below.
                Folder folder = _contentRepository.GetParentFolderForNodeId(nodeId);
                ContentNavigationAndPositionMessage message = new ContentNavigationAndPositionMessage
                { NodeId = folder.Id, 
                    NodeTitle = folder.Name, NodeIdForPosition = nodeId };
                // Unlike the custom grid, no carousel sync event follows this message.
                _eventAggregator.GetEvent<ContentMenuNavigationAndPositionEvent>().Publish(message);
            }
        }

        public async Task<bool> HandleUserAuthorizationAsync(string nodeId)
        {
            BRINOFEN.Base.Services.AuthService authService = new BRINOFEN.Base.Services.AuthService(_contentRepository, _eventAggregator, _navigationService, _dialogService, _errorLog);
            return await authService.HandleUserAuthorizationAsync(nodeId);
        }
    }
}
