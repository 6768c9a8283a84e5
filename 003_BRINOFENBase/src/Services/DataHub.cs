using System.Threading.Tasks;
using SQLite;
using Xamarin.Forms;

namespace BRINOFEN.Base.datahub
{
    /// <summary>
    /// Look-ups in the app's master User table made before a sign-in is sent.
    /// </summary>
    public static class DataHub
    {
        /// <summary>
        /// True when the User table holds a user with this e-mail address (any case).
        /// </summary>
        public static async Task<bool> GetMatchingUserFromMasterTableAsync(string email)
        {
            if (string.IsNullOrWhiteSpace(email))
                return false;

            SQLiteAsyncConnection db = DependencyService.Get<ISQLiteAsyncService>().GetConnectionAsync();
            var count = await db.ExecuteScalarAsync<int>(
                "SELECT COUNT(*) FROM User WHERE lower(UserEmail) = lower(?)", email.Trim());
            return count > 0;
        }
    }
}
