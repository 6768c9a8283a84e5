/*
 * Tests sign-in, purchase and access to protected content by running the app on the phone harness
 * against the in-process server's sign-in service. xUnit builds a new class instance per test, so
 * InitializeAsync gives each test a fresh data folder and server, and DisposeAsync clears leftover
 * popups, quits the phone and stops the server. StartApp launches the app and, once the loading
 * page shows, points the sign-in resources at the server. Most tests open the sign-in page by
 * asking AuthService for a protected node, then type and tap numbered elements and check the
 * current user the repository stores.
 */
using System;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using BRINOFEN.Base;
using BRINOFEN.Base.Models.Profile;
using BRINOFEN.Base.Services;
using Plugin.InAppBilling;
using Plugin.InAppBilling.Abstractions;
using Prism.Unity;
using Rg.Plugins.Popup.Services;
using StandIn.Server;
using Xamarin.Forms;
using Xunit;

namespace JALBEREX.Tests
{
    /// <summary>
    /// Sign-in, subscription and access to content, on the phone stand-in with the stand-in
    /// server's sign-in service (accounts in stubs/Server/Content/users.json).
    /// </summary>
    [Collection("app")]
    public class SignInTests : IAsyncLifetime
    {
        static readonly string ContentDir = AppData.ContentDir;
        /// <summary>
        /// Timeout for every screen wait and for the revoked-account polling loop.
        /// </summary>
        static readonly TimeSpan Wait = TimeSpan.FromSeconds(20);

        /// <summary>
        /// The id the stored user carries after the subscribed account signs in.
        /// </summary>
        const string SubscriberId = "4b1d7c2e-9a51-4f0e-8c3d-2f6a1e9b7c01";
        const string RevokedId = "c7f2e1d4-5b38-4a9c-9e06-1d8b4f7a3c23";

        /// <summary>
        /// Both are per test; phone stays null until StartApp, which is why disposal guards it.
        /// </summary>
        RunningServer server;
        Android.Phone phone;

        public async Task InitializeAsync()
        {
            AppData.NewFolder();
            server = await ServerHost.StartAsync("http://127.0.0.1:0", ContentDir);
        }

        public async Task DisposeAsync()
        {
            // Popups live on a static stack; none may be left for the next test.
            phone?.Invoke(() => { foreach (var popup in PopupNavigation.Instance.PopupStack) PopupNavigation.Instance.RemovePageAsync(popup, false); });
            phone?.Quit();
            await server.DisposeAsync();
        }

        /// <summary>The app on the phone, its sign-in service pointed at the stand-in server.</summary>
        void StartApp()
        {
            phone = Android.Phone.Start(typeof(JALBEREX.Droid.MainActivity));
            phone.WaitForScreen(s => s.Contains("InitialDataLoadingPage"), Wait);
            phone.Invoke(() =>
            {
                // Set on the app's thread after the loading page shows, and before any sign-in
                // request the tests make.
                Application.Current.Resources["AUTH_URL"] = server.Url + "/services/Authentication/UserData";
                Application.Current.Resources["AUTH_USER_STATUS_URL"] = server.Url + "/services/Authentication/PermissionList/";
            });
        }

        /// <summary>A protected node asked for through the content gate, as the widgets and menu do.</summary>
        Task<bool> AskForProtectedContent() =>
            phone.Invoke(() => ((PrismApplication)phone.App).Container.Resolve<AuthService>().HandleUserAuthorizationAsync("issue-2024-01"));

        string OpenSignInPage()
        {
            // Not awaited: the task stays pending while the sign-in page is open, so the method
            // returns the screen instead.
            AskForProtectedContent();
            return phone.WaitForScreen(s => s.Contains("== Login =="), Wait);
        }

        /// <summary>
        /// A new repository each call reads what is stored now; null when no user is stored.
        /// </summary>
        AppUser CurrentUser() => new Repository().GetCurrentUser();

        [Fact]
        public async Task TheGateSendsAnUnsignedUserToTheSignInPageOnce()
        {
            StartApp();

            var first = AskForProtectedContent();
            phone.WaitForScreen(s => s.Contains("== Login =="), Wait);
            // A second request while the page is open does not push another page.
            var second = AskForProtectedContent();

            Assert.False(await first);
            Assert.False(await second);
            // Exactly one modal page is open after both requests.
            Assert.Equal(1, phone.Invoke(() => phone.App.MainPage.Navigation.ModalStack.Count));

            // Closed, the page may open again.
            phone.RunAndWait(s => s.Contains("InitialDataLoadingPage"), Wait, "tap 9");
            OpenSignInPage();
        }

        [Fact]
        public void AWrongPasswordIsRefused()
        {
            StartApp();
            OpenSignInPage();

            // The commands run in order before the wait; the repository still has no current user
            // afterwards.
            var screen = phone.RunAndWait(s => s.Contains("Invalid Credentials"), Wait, "type 1 subscriber@example.org", "type 2 not-the-password", "tap 3");

            Assert.Contains("We could not verify the credentials you have input.", screen);
            Assert.Null(CurrentUser());
        }

        [Fact]
        public async Task ASubscribedAccountSignsIn()
        {
            StartApp();
            OpenSignInPage();

            phone.RunAndWait(s => s.Contains("InitialDataLoadingPage"), Wait, "type 1 subscriber@example.org", "type 2 Subscriber-2024", "tap 3");

            var user = CurrentUser();
            Assert.Equal(SubscriberId, user.Id);
            Assert.True(user.IsAuthorized);
            // The sign-in time is recorded as the current time.
            Assert.True(DateTime.UtcNow - user.LastAuthDateTime < TimeSpan.FromMinutes(5));
            // After sign-in the content gate grants access.
            Assert.True(await AskForProtectedContent());
        }

        [Fact]
        public void AnAccountWithoutSubscriptionIsRefusedWithTheSupportContact()
        {
            StartApp();
            OpenSignInPage();

            var screen = phone.RunAndWait(s => s.Contains("Invalid subscription"), Wait, "type 1 reader@example.org", "type 2 Reader-2024", "tap 3");

            Assert.Contains("We can't find an active subscription for these login details. Please contact:", screen);
            Assert.Contains("support@publisher.example", screen);
            Assert.Null(CurrentUser());
        }

        [Fact]
        public void BuyingAnswersUnpaid()
        {
            StartApp();
            OpenSignInPage();

            // With no purchase recorded the buy attempt ends in the purchase error alert.
            var screen = phone.RunAndWait(s => s.Contains("Alert: Purchase Error"), Wait, "tap 4");

            Assert.Contains("There was a problem with your purchase.", screen);
            Assert.Null(CurrentUser());
        }

        [Fact]
        public void RestoringFindsNoPurchase()
        {
            StartApp();
            OpenSignInPage();

            var screen = phone.RunAndWait(s => s.Contains("Alert: Purchase Error"), Wait, "tap 5");

            Assert.Contains("No purchase found for Restoring.", screen);
            Assert.Null(CurrentUser());
        }

        [Fact]
        public void ABoughtSubscriptionSignsTheUserIn()
        {
            var productId = "com.jalberex.thebmj.subscriptionv2.autorenews";
            var purchase = new InAppBillingPurchase { Id = "test-order", ProductId = productId, State = PurchaseState.Purchased, AutoRenewing = true };
            // The purchase list is static and shared, so it is locked, filled before the app
            // starts, and emptied in finally so no later test sees the purchase.
            lock (InAppBillingImplementation.TestPurchases) InAppBillingImplementation.TestPurchases.Add(purchase);
            try
            {
                StartApp();
                OpenSignInPage();

                phone.RunAndWait(s => s.Contains("InitialDataLoadingPage"), Wait, "tap 4");

                var user = CurrentUser();
                // The stored login type marks a purchase-based sign-in.
                Assert.Equal("InAppPurchse", user.LoginType);
                Assert.True(user.IsAuthorized);
            }
            finally
            {
                lock (InAppBillingImplementation.TestPurchases) InAppBillingImplementation.TestPurchases.Remove(purchase);
            }
        }

        [Fact]
        public void ARevokedAccountLosesAccessWhenTheAppComesBack()
        {
            // Signed in before the account was revoked.
            new MigrationManager(new Repository()).ExecuteMigrationScripts();
            new Repository().SaveUserInfo(new AppUser
            {
                Id = RevokedId,
                IsCurrentUser = true,
                IsAuthorized = true,
                LastAuth = DateTime.UtcNow.AddDays(-3).ToString("yyyy-MM-dd HH:mm:ss.fffffff"),
                LoginType = "revoked@example.org"
            });
            StartApp();

            // Resuming the app triggers a check of the stored account.
            phone.Run("sleep");
            phone.Run("resume");

            var end = DateTime.UtcNow + Wait;
            // Polls every 50 ms until authorisation is dropped or the timeout passes; a missing
            // user throws here.
            while (CurrentUser().IsAuthorized && DateTime.UtcNow < end)
                System.Threading.Thread.Sleep(50);
            Assert.False(CurrentUser().IsAuthorized, "still authorised; error log: "
                + string.Join("\n", new Repository().GetErrorLogsAsync().Result.Select(e => e.ExceptionMessage)));
        }
    }

    /// <summary>
    /// Extension for running several screen commands and then waiting once.
    /// </summary>
    static class PhoneSteps
    {
        /// <summary>Runs the commands in turn, then waits for the screen.</summary>
        public static string RunAndWait(this Android.Phone phone, Func<string, bool> condition, TimeSpan timeout, params string[] commands)
        {
            // Screens returned by the individual commands are ignored; only the final wait's
            // screen is returned.
            foreach (var command in commands)
                phone.Run(command);
            return phone.WaitForScreen(condition, timeout);
        }
    }
}
