/*
 * Empty bindable view model for the no-connection page, holding no state.
 */
using Prism.Mvvm;

namespace BRINOFEN.Base.ViewModels
{
    public class NoConnectionPageViewModel : BindableBase
    {
        public NoConnectionPageViewModel()
        {
        }
    }
}
