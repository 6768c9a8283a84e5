/*
 * Starts the Android app on a fresh data folder and checks that the loading page shows its wizard,
 * and that tapping the first element advances it to the second page.
 */
using System;
using Xunit;

namespace JALBEREX.Tests
{
    [Collection("app")]
    public class StartTests
    {
        [Fact]
        public void FirstStartShowsTheLoadingPageWithItsWizard()
        {
            AppData.NewFolder();

            var phone = Android.Phone.Start(typeof(JALBEREX.Droid.MainActivity));
            // Waits up to 20 seconds for a screen dump containing the first wizard page, and both
            // assertions below read that same dump.
            var screen = phone.WaitForScreen(s => s.Contains("wizardpage1"), TimeSpan.FromSeconds(20));

            Assert.Contains("InitialDataLoadingPage", screen);
            Assert.Contains("(NEXT)", screen);
            Assert.Contains("wizardpage2", phone.Run("tap 1"));
        }
    }
}
