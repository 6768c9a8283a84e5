/*
 * Builds and navigates the article carousel: navigation parameters or user actions name a folder
 * or group, and RebuildCarousel turns it into a fresh Items collection. That collection holds an
 * optional widget-layout page, then the folder's content nodes found by walking child folders,
 * then an optional back cover. Rebuilds also set the nav bar colour and may move Position to a
 * given node. The other handlers read the item at Position to share, bookmark or open CPD options,
 * or open video, gallery, reference, login and feedback pages. Application.Current.Properties
 * flags keep a search results, form or login page from being opened twice.
 */
using BRINOFEN.Base.Models;
using BRINOFEN.Base.Models.Auth;
using BRINOFEN.Base.Models.Content;
using BRINOFEN.Base.Models.Content.BackCovers;
using BRINOFEN.Base.Models.Structure;
using BRINOFEN.Base.Messages;
using BRINOFEN.Base.Models.Enums;
using BRINOFEN.Base.Models.Profile;
using BRINOFEN.Base.Services;
using BRINOFEN.Base.Services.Interfaces;
using BRINOFEN.Base.Infrastructure;
using BRINOFEN.Base.ViewModels.MasterDetailRoot;
using BRINOFEN.Base.Events;
using Prism.Commands;
using Prism.Events;
using Prism.Navigation;
using Prism.Services;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Threading.Tasks;
using Xamarin.Forms;
using BRINOFEN.Base.Models.Content.Learning;
using Plugin.Share.Abstractions;
using Xamarin.Essentials;

namespace BRINOFEN.Base.ViewModels
{
    public partial class MasterCarouselViewModel : BaseViewModel, IAuthorizableContent
    {
        #region [ ------ PRIVATE Fields ------ ]

        #endregion

        /// <summary>
        /// Asks for confirmation first, and opens the url in the device browser only when the user
        /// picks OK; Cancel does nothing.
        /// </summary>
        private async Task NavigateToWebPage(string url)
        {
            var confirmed = await _dialogService.DisplayAlertAsync("External Content", "You are trying to open a pdf in an external browser", "OK", "Cancel");
            if (confirmed)
            {
                Device.OpenUri(new Uri(url));
            }
        }

        #region [ ------ Public methods ------ ]

        /// <summary>
        /// This method gets invoked when the ViewModel is being navigated to.
        /// This happens right after the construction of the ViewModel.
        /// </summary>
        /// <param name="parameters">Navigation parameters (e.g. the parameters provided by the previous page)</param>
        public async Task InitializeAsync(INavigationParameters parameters)
        {
            // Any exception in the routing below, including a null nodeId reaching ToLower inside
            // RebuildCarousel, is logged and swallowed, so the page stays with whatever Items it
            // had.
            try
            {
                // These checks are not exclusive, but a request carrying both nodeId and
                // positionNodeId loads the carousel only once, at that position.
                if (parameters != null)
                {
                    ////Handling shortcut 
                    if (parameters.ContainsKey(KEY_GO_TO_ARTICLE_ID))
                    {
                        // A shortcut to a single article: the carousel is built for the article's
                        // master parent folder and positioned on the article itself.
                        String tileId = (String)parameters[KEY_GO_TO_ARTICLE_ID];
                        var parentMasterFolder = GetMasterParentFolder(tileId);
                        if (!string.IsNullOrEmpty(parentMasterFolder))
                        {
                            GetUserContent(tileId);
                            // The title comes from the parent folder's name only when that name is
                            // not blank; otherwise the previous title is kept.
                            await RebuildCarousel(parentMasterFolder, false, tileId);
                            var articleCurrentMasterParentFolder = _contentRepository.GetParentFolderNameForNodeId(parentMasterFolder);
                            if (!String.IsNullOrWhiteSpace(articleCurrentMasterParentFolder))
                                this.Title = articleCurrentMasterParentFolder;

                            // Tells the side menu which folder is now shown, so its selection
                            // follows the carousel.
                            _eventAggregator.GetEvent<SyncSelectedMenuItemToCarouselPosEvent>().Publish(parentMasterFolder);
                        }
                    }
                    // If a shortcut id and a nodeId arrive together, the carousel is rebuilt again
                    // here and this second Items replaces the one built for the shortcut.
                    if (parameters.ContainsKey("nodeId") && parameters.ContainsKey("positionNodeId"))
                    {
                        await RebuildCarousel((String)parameters["nodeId"], false, (String)parameters["positionNodeId"]);
                    }
                    else if (parameters.ContainsKey("nodeId"))
                    {
                        // A blank nodeId with a nodeGroupName loads the group instead: the group
                        // name is passed as the id with isGroup set, which selects the group
                        // widget layout.
                        if (String.IsNullOrWhiteSpace((String)parameters["nodeId"]) && parameters.ContainsKey("nodeGroupName") && parameters.ContainsKey("nodeGroupName"))
                        {
                            await RebuildCarousel((String)parameters["nodeGroupName"], true, string.Empty);                                
                        }
                        else
                        {
                            // A blank nodeId without a nodeGroupName also ends here, so the
                            // rebuild runs with the blank id.
                            await RebuildCarousel((String)parameters["nodeId"], false, string.Empty);
                        }

                    }
                    // Applied last, so an explicit nodeTitle overrides the folder name set by the
                    // shortcut branch.
                    if (parameters.ContainsKey("nodeTitle"))
                    {
                        this.Title = (String)parameters["nodeTitle"];
                    }
                }
            }
            catch (Exception ex)
            {
                // Logged through the content repository; nothing is shown to the user.
                await _errorLog.PostErrorMessage(_contentRepository, ex.Message, ex.StackTrace);
            }
        }

        #endregion

        #region [ ------ Private methods ------ ]
        /// <summary>
        /// Builds a whole new collection and assigns it to Items once at the end. For a folder
        /// "abc" with layout "L1", two articles and a parent folder, the items are the L1 widget
        /// page, the two articles, then a back cover with Id "abc".
        /// </summary>
        private async Task RebuildCarousel(string nodeId, bool isGroup, string nodeIdForPosition)
        {
            var items = new ObservableCollection<NodeBase> ();
            var rootNode = false;

            // The id is lower-cased before comparing, so any casing of the root id counts as root.
            if (nodeId.ToLower() == MXConstants.ROOT_NODE)
                rootNode = true;



            var widgetsLayoutId = string.Empty;

            if (isGroup)
            {
                // Groups have no stored layout lookup; every group uses the same "group1" layout,
                // and nodeId here holds the group name.
                widgetsLayoutId = "group1";

            }
            else
            {
                widgetsLayoutId = _contentRepository.GetWidgetLayoutIdByFolderId(nodeId.ToLower());
            }

            if (!String.IsNullOrWhiteSpace(widgetsLayoutId))
            {
                try
                {
                    // The widget page is always the first item. If building it throws, the error
                    // is logged and the carousel is built without it.
                    var newModel = BuildWidgetsLayout(widgetsLayoutId, nodeId, isGroup);
                    items.Add(newModel);
                }
                catch (Exception ex)
                {
                    await _errorLog.PostErrorMessage(_contentRepository, $"There was a problem building widgets layout: {ex.Message}", ex.StackTrace);
                }
            }

            // The root shows only its widget layout page: no child content, no back cover and no
            // PushEvent.
            if (!rootNode)
            {
                await CollectChildNodesGeneric(nodeId, items);


                /// Build self ( nodeId ) last page widget

                if ((bool)Application.Current.Resources["addLastPageWidget"] && _contentRepository.GetParentFolderForNodeId(nodeId) != null)
                {
                    // Added only when the app resource enables it and the node has a parent
                    // folder, so a top-level folder gets no back cover.
                    var lastPageBackCover = new BackCover(_navigationService, _contentRepository, _eventAggregator,_deviceInfo);
                    lastPageBackCover.Id = nodeId;
                    items.Add(lastPageBackCover);
                }

                /// Self build close

                PushEvent(_contentRepository.GetFolderName(nodeId)?.Name);
            }

            // Items is replaced only after all children are collected, so the carousel never shows
            // a partly built list.
            NavBarColor = GetNavBarColor(nodeId);
            Items = items;
            if (!String.IsNullOrWhiteSpace(nodeIdForPosition))
            {
                // Positioning runs after Items is replaced, so it is applied to the new
                // collection. With a blank id the Position is left unchanged.
                SetCarouselPositionByNodeId(nodeIdForPosition);
            }
        }

        /// <summary>
        /// Walks a folder's direct children, expanding subfolders through CollectChildNodes and
        /// turning every other child into a carousel item in the same shared collection.
        /// </summary>
        private async Task CollectChildNodesGeneric(string nodeId, ObservableCollection<NodeBase> carouselItems)
        {
            List<Structure> childrenNodes = await _contentRepository.GetChildStructureNodesAsync(nodeId);
            if (childrenNodes != null && childrenNodes.Count > 0)
            {
                List<Structure> reversedChildrenOfParentFolderId = new List<Structure>();

                // Only the first child is checked: if it is not a folder, all children are shown
                // newest first by NodePublishedDateTime; if it is, the repository's order is kept.
                if (!_contentRepository.IsFolder(childrenNodes.FirstOrDefault().Id ))
                {
                    reversedChildrenOfParentFolderId = childrenNodes.OrderByDescending(x => x.NodePublishedDateTime).ToList();
                }
                else
                {
                    reversedChildrenOfParentFolderId = childrenNodes;
                }


                foreach (var item in reversedChildrenOfParentFolderId)
                {
                    // A child is treated as a folder when its table name contains the _folder
                    // text. Deeper levels go through CollectChildNodes, which always sorts newest
                    // first.
                    if (item.TableName.Contains(_folder))
                    {
                        await CollectChildNodes(item.NodeId, carouselItems);
                    }
                    else
                    {
                        // The table name must match a type in the models namespace whose
                        // constructor takes (node id, event aggregator, file access service).
                        NodeBase build = (NodeBase)Activator.CreateInstance(Type.GetType($"{_modelsNamespace}.{item.TableName}"), item.NodeId, _eventAggregator, _fileAccessService);
                        carouselItems.Add(build);
                    }
                }
            }
        }



        /// <summary>
        /// Same walk as CollectChildNodesGeneric, but children come from
        /// GetChildNodesWithIdAndTypeAsync and the ordering is chosen by the folder's publishing
        /// type.
        /// </summary>
        private async Task LoadCarousel(String nodeId, ObservableCollection<NodeBase> carouselItems)
        {
            List<Structure> childrenNodes = await GetChildNodesWithIdAndTypeAsync(nodeId);
            if (childrenNodes != null && childrenNodes.Count > 0)
            {
                List<Structure> reversedChildrenOfParentFolderId = new List<Structure>();

                ContentPublishingType publishingType = await _contentRepository.GetFolderPublishingType(nodeId);

                // Tag-based and feed-based folders list newest first; other publishing types keep
                // the stored order.
                if (publishingType == ContentPublishingType.TagBased || publishingType == ContentPublishingType.FeedBased)
                {
                    reversedChildrenOfParentFolderId = childrenNodes.OrderByDescending(x => x.NodePublishedDateTime).ToList();
                }
                else
                {
                    reversedChildrenOfParentFolderId = childrenNodes;
                }

                foreach (var item in reversedChildrenOfParentFolderId)
                {
                    if (item.TableName.Contains(_folder))
                    {
                        // Subfolders are expanded through CollectChildNodesGeneric, so their
                        // ordering follows that method's first-child rule.
                        await CollectChildNodesGeneric(item.NodeId, carouselItems);
                    }
                    else
                    {
                        NodeBase build = (NodeBase)Activator.CreateInstance(Type.GetType($"{_modelsNamespace}.{item.TableName}"), item.NodeId, _eventAggregator, _fileAccessService);
                        carouselItems.Add(build);
                    }
                }
            }
        }

        /// <summary>
        /// Fetches only ids and table names, then fills in each child's name and published date
        /// with one extra repository lookup per child.
        /// </summary>
        private async Task<List<Structure>> GetChildNodesWithIdAndTypeAsync(string parentId)
        {
            List<Structure> childrenNodes = await _contentRepository.GetChildrenNodeIdAndTableNameAsync(parentId);
            foreach (var childNode in childrenNodes)
            {
                // The lookup uses both the id and the table name, since the details are read per
                // content table.
                Structure node = _contentRepository.GetNodeNameAndPublishedDateByIdAndTableName(childNode.NodeId, childNode.TableName);
                childNode.NodeName = node.NodeName;
                childNode.NodePublishedDate = node.NodePublishedDate;
            }
            return childrenNodes;
        }



        /// <summary>
        /// Recursively flattens a folder tree into carouselItems, with each level sorted newest
        /// first.
        /// </summary>
        private async Task CollectChildNodes(string nodeId, ObservableCollection<NodeBase> carouselItems)
        {
            List<Structure> childrenNodes = await _contentRepository.GetChildStructureNodesAsync(nodeId);
            ObservableCollection<Task> tasks = new ObservableCollection<Task>();
            if (childrenNodes != null && childrenNodes.Count > 0)
            {

                var reversedChildrenOfParentFolderId = childrenNodes.OrderByDescending(x => x.NodePublishedDateTime).ToList();

                foreach (var item in reversedChildrenOfParentFolderId)
                {
                    if (item.TableName.Contains(_folder))
                    {
                        // Subfolder walks are started without awaiting each one, so they can run
                        // while this loop keeps adding leaf items. Items from a subfolder may
                        // therefore land after leaf siblings listed later.
                        tasks.Add(CollectChildNodes(item.NodeId, carouselItems));
                    }
                    else
                    {
                        NodeBase class_instance = (NodeBase)Activator.CreateInstance(Type.GetType($"{_modelsNamespace}.{item.TableName}"), item.NodeId, _eventAggregator, _fileAccessService);
                        carouselItems.Add(class_instance);
                    }
                }
                // Waits for every subfolder walk started above, so the method finishes only after
                // the whole subtree has been added.
                await Task.WhenAll(tasks.ToList()).ConfigureAwait(false);
            }
        }


        /// <summary>
        /// Rebuilds the carousel around the item at Position, using that item's master parent
        /// folder.
        /// </summary>
        private async Task CarouselPositionChanged(bool isCalledFromContentUpdate)
        {
            if (Items != null && Items.Count > 0)
            {
                // A call from a content update is ignored unless the carousel holds exactly one
                // item.
                if (isCalledFromContentUpdate && Items.Count > 1)
                {
                    return;
                }

                if (Items != null && Items.Count > 0)
                {
                    var currentItem = Items.GetItem(Position);

                    var node = (NodeBase)currentItem;

                    // The current node stays selected: its master parent is rebuilt and positioned
                    // back on the node's id.
                    var parent = await _contentRepository.GetParentMasterFolderForNodeIdAsync(node.Id);

                    if (parent != null)
                    {
                        await RebuildCarousel(parent.Id, false, node.Id);
                    }
                    else
                    {
                        // A node with no master parent leads back to the root carousel with no
                        // position change.
                        await RebuildCarousel(MXConstants.ROOT_NODE, false, string.Empty);
                    }
                }
            }
        }

        /// <summary>
        /// Rebuilds the root carousel, which holds only its widget layout page, then resets the
        /// side menu.
        /// </summary>
        private async Task GoToHome()
        {
            await RebuildCarousel(MXConstants.ROOT_NODE, false, string.Empty);

            //Reset the sidemenu to top level
            _eventAggregator.GetEvent<MenuResetEvent>().Publish(false);
        }
        private async Task SendFeedback()
        {
            await _navigationService.NavigateAsync("RateAppPopupPage"); //Yes, it's really called popup page
        }

        /// <summary>
        /// Shares the article at Position using its stored title and web link.
        /// </summary>
        private async Task OnShareTapped()
        {
            var currentNode = (NodeBase)Items.GetItem(Position);

            if (currentNode == null)
                return;

            ArticleHtml model = await _contentRepository.GetArticleTitleAndShareLinkAsync(currentNode.Id);

            // Only a stored article has a title and web link; without one nothing is shared.
            if (model != null)
            {
                var result = await _sharingService.Share(model.Name, model.WebLink);
                // The share event is pushed with the article title once the share call completes.
                PushShareEvent(model.Name);
            }
        }
        private async Task OnVideoPlayerTapped(string videoLink)
        {
            // While the search results page is marked open, video taps are ignored so the player
            // does not open over it.
            if (Application.Current.Properties.ContainsKey("IsSearchResultDisplayPageOpen") && (bool)Application.Current.Properties["IsSearchResultDisplayPageOpen"])
            {
                return;
            }
            // The link travels as a query string that Prism parses into the "videoLink" parameter.
            var parameters = new NavigationParameters($"videoLink={videoLink}");
            await _navigationService.NavigateAsync("VideoPlayerPage", parameters);
        }

        /// <summary>
        /// Opens the response popup; the message's contents are not used.
        /// </summary>
        private async Task OnResponsePopupTapped(ResponsePopupMessage message)
        {
            await _navigationService.NavigateAsync("ResponsePopupPage");
        }
        private async Task OnSignalImageTapped(ImageGalleryArticleAndSelectedImageIdsMessage message) // Gallery Page
        {
            if (Application.Current.Properties.ContainsKey("IsSearchResultDisplayPageOpen") && (bool)Application.Current.Properties["IsSearchResultDisplayPageOpen"])
            {
                return;
            }
            // Passes both ids so the gallery can open the article's images at the tapped one.
            var parameters = new NavigationParameters($"articleId={message.ArticleId}&imageId={message.SelectedImageId}");
            await _navigationService.NavigateAsync("GalleryPage", parameters);
        }

        private async Task ViewReference(LoadReferenceMessage referenceMessage)
        {
            var parameters = new NavigationParameters($"articleId={referenceMessage.ArticleId}&referenceId={referenceMessage.ReferenceId}");
            // Shown modally with animation, unlike the other pages opened here.
            await _navigationService.NavigateAsync("ViewReferencePopupPage", parameters, useModalNavigation: true, animated: true);
        }
        /// <summary>
        /// Moves the carousel to the node named in the message without rebuilding Items.
        /// </summary>
        private async Task GoToCarouselPosition(GoToCarouselPositionMessage message)
        {
            SetCarouselPositionByNodeId(message.NodeId);
        }


        /// <summary>
        /// Opens CPD options for the item at Position, marked as coming from an article; navigation
        /// errors are logged.
        /// </summary>
        private async Task ShowCPDOptions()
        {
            var nodeId = Items.ElementAt(Position).Id;
            var parameters = new NavigationParameters();
            parameters.Add(KEY_ARTICLE_ID, nodeId);
            parameters.Add(KEY_IS_FROM_ARTICLE, true);
            try
            {
                await _navigationService.NavigateAsync("CpdOptionsPage", parameters);
            }
            catch (Exception ex)
            {
                await _errorLog.PostErrorMessage(_contentRepository, ex.Message, ex.StackTrace);
            }
        }


        /// <summary>
        /// IsFormPageOpen is a shared guard: while it is true, further bookmark taps return at
        /// once.
        /// </summary>
        private async Task ShowPopupBookmark()
        {
            if (Application.Current.Properties.ContainsKey("IsFormPageOpen") && (bool)Application.Current.Properties["IsFormPageOpen"])
            {
                return;
            }

            // Set before any await, so a second tap during the navigation below is already
            // blocked.
            Application.Current.Properties["IsFormPageOpen"] = true;

            var nodeId = Items.ElementAt(Position).Id;


            // If the id check fails, the flag is cleared again, so a later bookmark tap can retry.
            if (String.IsNullOrWhiteSpace(nodeId))
            {
                await _dialogService.DisplayAlertAsync("Bookmark problem", "There was a problem adding a bookmark, please try again.", "OK");
                Application.Current.Properties["IsFormPageOpen"] = false;
                return;
            }

            var parameters = new NavigationParameters();

            parameters.Add(KEY_ARTICLE_ID, nodeId);
            parameters.Add(KEY_IS_FROM_ARTICLE, true);

            parameters.Add(KEY_FORM_TYPE, FormType.NotesBookmarks);

            try
            {
                // After a successful navigation the flag stays true here; only the blank-id and
                // exception paths clear it.
                await _navigationService.NavigateAsync("GenericFormPage", parameters);
            }
            catch (Exception ex)
            {
                Application.Current.Properties["IsFormPageOpen"] = false;
                await _errorLog.PostErrorMessage(_contentRepository, ex.Message, ex.StackTrace);
            }

        }

        /// <summary>
        /// Opens a login page when the stored user is missing or not authorized, unless the content
        /// is free.
        /// </summary>
        private async Task CheckLogin(String nodeId, Boolean isFreeContent)
        {
            AppUser user = await _contentRepository.GetIsAuthorizedCurrentUserAsync();
            if (user == null || !user.IsAuthorized)
            {
                //If is free content then we don't need ot check if they have permissions
                if (!isFreeContent)
                {
                    if (Application.Current.Properties.ContainsKey("IsLoginPageOpen") && (bool)Application.Current.Properties["IsLoginPageOpen"])
                    {
                        return;
                    }
                    // Marks the login page as open so repeated checks do not push it twice; this
                    // method never clears the flag.
                    Application.Current.Properties["IsLoginPageOpen"] = true;
                    // An app resource picks the in-app purchase login page over the plain one.
                    if ((bool)Application.Current.Resources["SupportInAppPurchases"])
                    {
                        await _navigationService.NavigateAsync("LoginWithInAppPurchasePage");
                    }
                    else
                    {
                        await _navigationService.NavigateAsync("LoginPage");
                    }
                }
            }
        }

        /// <summary>
        /// Checks whether the current subscriber still has access and,
        /// if not, marks the stored user as unauthorized.
        /// </summary>
        private async Task CheckIfUserStillHaveWebAccess()
        {
            var currentUser = _contentRepository.GetCurrentUser();

            if (currentUser != null)
            {
                // A new AuthService is created for each check, built from this view model's
                // services.
                var authService = new AuthService(_contentRepository, _eventAggregator, _navigationService, _dialogService, _errorLog);
                var response = await authService.CheckUserStatus(currentUser.Id, currentUser.UserToken);
                if (response != null)
                {
                    // Only an "Invalid" permission changes anything, and only toward unauthorized;
                    // a null response or other permissions leave the stored user as it is.
                    if (response.Permissions.Contains("Invalid"))
                    {
                        currentUser.IsAuthorized = false;
                        _contentRepository.SaveUserInfo(currentUser);
                    }
                }
            }

        }

        /// <summary>
        /// Returns true only when the user is both authenticated and authorized for the node.
        /// </summary>
        private async Task<bool> CheckIfUserIsAuthorizedToSeeContent(string nodeId)
        {
            var authService = new AuthService(_contentRepository, _eventAggregator, _navigationService, _dialogService, _errorLog);
            if (await authService.IsUserAuthenticatedToViewContent(nodeId))
            {
                ///We can authorize user based on his token
                if (await authService.IsUserAuthorizedToViewContent(nodeId))
                {
                    return true;
                }
                else
                {
                    //Not authorized
                    await _dialogService.DisplayAlertAsync("Not authorized", "You don't have permission to see this content", "OK");
                }
            }
            else
            {
                // An unauthenticated user is sent to a login page chosen by the in-app purchase
                // setting; unlike CheckLogin, no IsLoginPageOpen flag is checked or set.
                if ((bool)Application.Current.Resources["SupportInAppPurchases"])
                {
                    await _navigationService.NavigateAsync("LoginWithInAppPurchasePage");
                }
                else
                {
                    //Not authenticated (logged in)
                    await _navigationService.NavigateAsync("LoginPage");
                }
            }
            // Reached after the not-authorized alert or the login navigation; the caller should
            // not show the content.
            return false;
        }
        #endregion
    }
}
