using Xamarin.Forms;

namespace BRINOFEN.Base.ViewModels.MasterDetailRoot
{
    /// <summary>
    /// Texts shown to the user, read from the app's string resources by key; a key without a
    /// resource is shown as its default text.
    /// </summary>
    public static class LocalizedTextHelper
    {
        public static string GetLocalizedValueFromResourceText(string key)
        {
            if (Application.Current != null && Application.Current.Resources.TryGetValue(key, out var value) && value is string text)
                return text;
            return LocalizedTextKeys.DefaultText(key);
        }
    }

    /// <summary>
    /// Resource keys of the texts LocalizedTextHelper gives.
    /// </summary>
    public static class LocalizedTextKeys
    {
        public const string CopyCopied = "CopyCopied";
        public const string ReferencePopupCoppyButtonRef = "ReferencePopupCoppyButtonRef";
        public const string OkBtn = "OkBtn";
        public const string LoginPageSpinnerText = "LoginPageSpinnerText";
        public const string LoginPageAlert = "LoginPageAlert";
        public const string DecryptionAlertText = "DecryptionAlertText";

        internal static string DefaultText(string key)
        {
            switch (key)
            {
                case CopyCopied: return "COPIED";
                case ReferencePopupCoppyButtonRef: return "COPY";
                case OkBtn: return "OK";
                case LoginPageSpinnerText: return "Signing in...";
                case LoginPageAlert: return "Login";
                default: return key;
            }
        }
    }
}
