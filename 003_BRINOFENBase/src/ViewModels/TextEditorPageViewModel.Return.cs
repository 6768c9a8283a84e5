/*
 * Warns the user about the text length limit and passes the edited text back to the previous page
 * together with its test question id.
 */
namespace BRINOFEN.Base.ViewModels
{
	using System;
	using System.Threading.Tasks;
	using Prism.AppModel;
	using Prism.Events;
	using Prism.Navigation;
	using Prism.Services;
	using BRINOFEN.Base.ViewModels.MasterDetailRoot;

	public partial class TextEditorPageViewModel : BaseViewModel
	{
		private async Task MaximumLengthReached(int maxLength)
		{
			// The caller supplies maxLength, so 500 produces a message ending in "- 500!".
			await _dialogService.DisplayAlertAsync("Max Length", string.Concat("You have reached the maxinmum character limit - ", maxLength, "!"), "OK");
		}

		private async Task SaveAndReturn()
		{
			// A null PlainText skips the check and is sent back as null. Exactly 15000 characters
			// pass, while 15001 shows the alert and keeps the user on the page.
			if (PlainText != null && PlainText.Length > 15000)
			{
				await _dialogService.DisplayAlertAsync("Max Length Exceeded", string.Format("You have added {0} characters. The limit is {1}", PlainText.Length, 15000), "OK");
			}
			else
			{
				var parameters = new NavigationParameters();
				parameters.Add("testQuestionId", TestQuestionId);
				parameters.Add("editorText", PlainText);
				await _navigationService.GoBackAsync(parameters);
			}
		}
	}
}
