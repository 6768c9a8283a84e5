/*
 * Resource dictionary filled from its compiled XAML when constructed.
 */
using Xamarin.Forms;
using Xamarin.Forms.Xaml;

namespace JALBEREX.ResourceDictionaries
{
    #region AppSettings
	[XamlCompilation(XamlCompilationOptions.Compile)]
	public partial class AppSettings : ResourceDictionary
	{
		public AppSettings ()
		{
			// Without this call the dictionary stays empty.
			InitializeComponent ();
		}
	}
    #endregion

}
