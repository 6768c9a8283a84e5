using Xamarin.Forms;
using Xamarin.Forms.Xaml;

namespace JALBEREX.ResourceDictionaries
{
    #region Strings
	[XamlCompilation(XamlCompilationOptions.Compile)]
	public partial class Strings : ResourceDictionary
	{
		/// <summary>
		/// Holds user-facing text: the missing-article title and message and the profile and export titles.
		/// </summary>
		public Strings ()
		{
			InitializeComponent ();
		}
	}
    #endregion
}
