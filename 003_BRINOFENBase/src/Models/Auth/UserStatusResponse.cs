/*
 * Reply to a user status request, with permissions and features, member and login details, and an
 * error text. CreationDate and StatusCode are nullable, so they stay null when absent.
 */
using System.Collections.Generic;

namespace BRINOFEN.Base.Models.Auth
{
    public class UserStatusResponse
    {
        public List<string> Permissions { get; set; }
        public List<string> Features { get; set; }
        public string MemberUserId { get; set; }
        public string LoginType { get; set; }
        public System.DateTime? CreationDate { get; set; }
        public bool IgnordIprs { get; set; }
        public int? StatusCode { get; set; }
        public string Error { get; set; }
        public bool AllowedToProgress { get; set; }
    }
}
