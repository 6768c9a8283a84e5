/*
 * Gives view models short helpers that navigate to a page by name, or go back one page, through
 * the shared navigation service.
 */
using System;

using System.Threading.Tasks;

using Prism.Mvvm;



using Prism.Navigation;




namespace BRINOFEN.Base.ViewModels.MasterDetailRoot

{
	public partial class BaseViewModel : BindableBase, INavigationAware

	{

        async Task NavigateToPage(string name)

        {

            await _navigationService.NavigateAsync(name);

        }



        async Task GoBackOnePage()

        {

            await _navigationService.GoBackAsync ();

        }

    }

}
