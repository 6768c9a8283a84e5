/*
 * Returns the item picked in the list to the previous page through GoBackAsync. The item's Id
 * decides which set of parameters is sent.
 */
namespace BRINOFEN.Base.ViewModels
{
	using System;
	using System.Threading.Tasks;
	using Prism.AppModel;
	using Prism.Events;
	using Prism.Navigation;
	using Prism.Services;
	using BRINOFEN.Base.Models.Util;
	using BRINOFEN.Base.ViewModels.MasterDetailRoot;

	public partial class SelectListPageViewModel : BaseViewModel
	{
		private async Task SaveAndReturn(SelectedListItem selectedItem)
		{
			// An item with Id "cpd" sends only its name and value, under selectedItemName and
			// selectedItemValue. Every other item also carries SelectListQuestionId and its own
			// Id.
			if (selectedItem.Id == "cpd")
			{
				NavigationParameters addNewExpiryDateParameters = new NavigationParameters(string.Format("selectedItemName={0}&selectedItemValue={1}", selectedItem.Name, selectedItem.Value));
				await _navigationService.GoBackAsync(addNewExpiryDateParameters);
			}
			else
			{
				// Question 5 with item Id "a", Name "Yes" and Value "1" gives
				// "selectListQuestionId=5&selectedItemId=a&selectedItemName=Yes&selectListQuestionValue=1".
				NavigationParameters parameters = new NavigationParameters(string.Format("selectListQuestionId={0}&selectedItemId={1}&selectedItemName={2}&selectListQuestionValue={3}", SelectListQuestionId, selectedItem.Id, selectedItem.Name, selectedItem.Value));
				await _navigationService.GoBackAsync(parameters);
			}

		}
	}
}
