using Prism.Navigation;

namespace BRINOFEN.Base.ViewModels.MasterDetailRoot
{
    public partial class LoginPageViewModel
    {
        private const string KEY_SELECTED_MENU_INDEX = "key_selected_menu_index";

        /// <summary>
        /// The menu entry the login page was opened from (2: bookmarks).
        /// </summary>
        public int SelectedMenuIndex { get; set; }

        public override void OnNavigatedTo(INavigationParameters parameters)
        {
            if (parameters != null && parameters.ContainsKey(KEY_SELECTED_MENU_INDEX))
                SelectedMenuIndex = parameters.GetValue<int>(KEY_SELECTED_MENU_INDEX);
        }
    }
}
