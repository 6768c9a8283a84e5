using Xamarin.Forms;
using Xamarin.Forms.Xaml;


namespace JALBEREX.ResourceDictionaries.Pages
{
	[XamlCompilation(XamlCompilationOptions.Compile)]
	public partial class AllPagesStyles : ResourceDictionary
	{
		/// <summary>
		/// Currently declares no entries; the constructor still must load the XAML.
		/// </summary>
		public AllPagesStyles ()
		{
			InitializeComponent ();
		}
	}
}
