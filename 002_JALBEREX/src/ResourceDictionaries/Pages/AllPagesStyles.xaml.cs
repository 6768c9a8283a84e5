using Xamarin.Forms;
using Xamarin.Forms.Xaml;


namespace JALBEREX.ResourceDictionaries.Pages
{
	[XamlCompilation(XamlCompilationOptions.Compile)]
	public partial class AllPagesStyles : ResourceDictionary
	{
		/// <summary>
		/// Loads the page styles declared in the XAML.
		/// </summary>
		public AllPagesStyles ()
		{
			InitializeComponent ();
		}
	}
}
