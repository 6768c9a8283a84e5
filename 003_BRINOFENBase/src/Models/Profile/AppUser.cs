using System;
using System.Globalization;
using SQLite;

namespace BRINOFEN.Base.Models.Profile
{
    /// <summary>
    /// Row of the User table: a signed-in (or previously signed-in) user of the app.
    /// LastAuth is stored as text; LastAuthDateTime reads it and is not a column.
    /// </summary>
    [Table("User")]
    public class AppUser : IContentNode
    {
        [PrimaryKey]
        public string Id { get; set; }
        public string Name { get; set; }
        public string UserEmail { get; set; }
        public string LoginType { get; set; }
        public bool IsCurrentUser { get; set; }
        public bool IsAuthorized { get; set; }
        public bool DidAuthenticate { get; set; }
        public string LastAuth { get; set; }
        public string PermissionList { get; set; }
        public string UserToken { get; set; }
        public string CPDYear { get; set; }
        public string ActiveCPDYear { get; set; }
        public int VALMEMEXUserId { get; set; }
        public string ValmemexMembershipId { get; set; }
        public string GphcNumber { get; set; }
        public string PracticeArea { get; set; }
        public DateTime RegisteredDateTime { get; set; }
        public string Location { get; set; }

        [Ignore]
        public DateTime LastAuthDateTime
        {
            get
            {
                if (string.IsNullOrWhiteSpace(LastAuth))
                    return DateTime.MinValue;

                // Sign-in pages write "yyyy-MM-dd HH:mm:ss.fffffff" (UTC); older rows may hold
                // other forms, e.g. "yyyy/MM/dd HH:mm:ss".
                return DateTime.TryParse(LastAuth, CultureInfo.InvariantCulture, DateTimeStyles.AdjustToUniversal | DateTimeStyles.AssumeUniversal, out var parsed)
                    ? parsed
                    : DateTime.MinValue;
            }
        }

        /// <summary>The CPD year as a number (0 when none is set); setting it sets CPDYear and ActiveCPDYear.</summary>
        [Ignore]
        public int CPDPlanYear
        {
            get => int.TryParse(CPDYear, out var year) ? year : 0;
            set => CPDYear = ActiveCPDYear = value.ToString(CultureInfo.InvariantCulture);
        }

        /// <summary>The points of the user's records in the CPD year, once a profile page has added them up.</summary>
        [Ignore]
        public float? NumAccruedPoints { get; set; }

        /// <summary>A member of VALMEMEX, the professional body: the user has its membership number.</summary>
        public bool IsValmemex() => !string.IsNullOrWhiteSpace(ValmemexMembershipId);
    }
}
