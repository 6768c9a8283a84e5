using Xamarin.Forms;
using Xamarin.Forms.Xaml;

namespace JALBEREX.ResourceDictionaries
{
    #region Strings
	[XamlCompilation(XamlCompilationOptions.Compile)]
	public partial class Strings : ResourceDictionary
	{
		/// <summary>
		/// Holds the missing-article title and message shown as user-facing text.
		/// </summary>
		public Strings ()
		{
			InitializeComponent ();
		}
	}
    #endregion
}
