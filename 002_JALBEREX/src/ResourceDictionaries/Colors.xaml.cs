/*
 * Resource dictionary populated from its XAML, which is compiled at build time.
 */
using Xamarin.Forms;
using Xamarin.Forms.Xaml;

namespace JALBEREX.ResourceDictionaries
{
    #region Colors
	[XamlCompilation(XamlCompilationOptions.Compile)]
	public partial class Colors : ResourceDictionary
	{
		public Colors ()
		{
			InitializeComponent ();
		}
	}
    #endregion
}
