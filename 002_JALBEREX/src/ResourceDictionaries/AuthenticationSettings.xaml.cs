/*
 * Resource dictionary whose entries are loaded from its compiled XAML at construction.
 */
using Xamarin.Forms;
using Xamarin.Forms.Xaml;

namespace JALBEREX.ResourceDictionaries
{
    #region AuthenticationSettings
	[XamlCompilation(XamlCompilationOptions.Compile)]
	public partial class AuthenticationSettings : ResourceDictionary
	{
		public AuthenticationSettings ()
		{
			// The resources become available only after this call.
			InitializeComponent ();
		}
	}
    #endregion
}
