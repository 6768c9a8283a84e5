using BRINOFEN.Base.Models;
using BRINOFEN.Base.ViewModels.MasterDetailRoot;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;

namespace JALBEREX.Views
{
    #region InitialDataLoadingPage
	[XamlCompilation(XamlCompilationOptions.Compile)]
	public partial class InitialDataLoadingPage : ContentPage
	{
		public InitialDataLoadingPage ()
		{
			InitializeComponent ();
		}

		/// <summary>
		/// Tells the view model which slide is shown, so the button reads CLOSE on the last one.
		/// </summary>
		void OnPositionChanged (object sender, PositionChangedEventArgs e)
		{
			(BindingContext as InitialDataLoadingPageViewModel)?.HandlePositionChanged (e.CurrentPosition);
		}
	}
    #endregion

    #region WizardSlideView
	/// <summary>
	/// One carousel page (a wizard slide, or a page of MasterCarousel): shows the view its item
	/// (a NodeBase) loads.
	/// </summary>
	public class WizardSlideView : ContentView
	{
		protected override void OnBindingContextChanged ()
		{
			base.OnBindingContextChanged ();
			Content = (BindingContext as NodeBase)?.LoadSelf ();
		}
	}
    #endregion
}
