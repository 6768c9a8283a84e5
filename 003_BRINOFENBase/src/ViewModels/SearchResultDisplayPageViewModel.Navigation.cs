/*
 * Handles the hand-offs from the search result page to other screens: jumping to an article in the
 * carousel, playing a video, opening a PDF outside the app, or showing an image gallery. Each
 * method that navigates also clears the shared IsSearchResultDisplayPageOpen application property.
 */
namespace BRINOFEN.Base.ViewModels
{
	using Prism.Mvvm;
	using Prism.Navigation;
	using Prism.AppModel;
	using Prism.Services;
	using Prism.Plugin.Popups;
	using Xamarin.Forms;
	using System.Threading.Tasks;
	using System;
	using Rebex.IO.Compression;
	using BRINOFEN.Base;
	using System.Linq;
	using FFImageLoading.Transformations;


	using BRINOFEN.Base.Services;
	using BRINOFEN.Base.Services.Interfaces;
	using BRINOFEN.Base.Models;
	using BRINOFEN.Base.Messages;


	public partial class SearchResultDisplayPageViewModel : BindableBase, INavigationAware, INavigatedAware, INavigatingAware
	{
		private async Task ContentFound()
		{
			Application.Current.Properties["SearchTerm"] = string.Empty;
			// The page closes with the new stack, so its open flag goes too (the carousel's links work again).
			Application.Current.Properties["IsSearchResultDisplayPageOpen"] = false;
			// The leading slash makes this an absolute Prism navigation that rebuilds the stack
			// from the master-detail root. The article goes along as a query value, so ArticleId
			// 42 gives "...MasterCarousel?goToarticleId=42".
			await _navigationService.NavigateAsync(string.Concat("/MXMasterDetailPage/BaseNavigationPage/MasterCarousel?goToarticleId=", ArticleId));
		}

		private async Task PlayVideo(string videoLink)
		{
			var navParams = new NavigationParameters(string.Concat("videoLink=", videoLink));
			await _navigationService.NavigateAsync("VideoPlayerPage", navParams);
			// The flag is cleared only after NavigateAsync completes, unlike ContentFound, which
			// clears it before navigating.
			Application.Current.Properties["IsSearchResultDisplayPageOpen"] = false;
		}

		private async Task OpenPdf(string url)
		{
			bool shouldOpen = await _dialogService.DisplayAlertAsync("External Content", "You are trying to open a pdf in an external browser", "OK", "Cancel");

			// Only the OK button returns true. Cancel leaves the app on this page and does not
			// touch the open flag.
			if (shouldOpen)
			{
				Device.OpenUri(new Uri(url));
			}
		}

		private async Task OpenGallery(ImageGalleryArticleAndSelectedImageIdsMessage message)
		{
			// ArticleId 7 with SelectedImageId 3 gives "articleId=7&imageId=3".
			var navParams = new NavigationParameters(string.Concat("articleId=", message.ArticleId, "&imageId=", message.SelectedImageId));

			await _navigationService.NavigateAsync("GalleryPage", navParams);

			Application.Current.Properties["IsSearchResultDisplayPageOpen"] = false;
		}
	}
}
