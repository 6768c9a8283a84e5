/*
 * Request for a user's status, sending the id, token and an integer version, with AppId taken from
 * the AuthId resource.
 */
using Xamarin.Forms;

namespace BRINOFEN.Base.Models.Auth
{
    public class UserStatusRequest
    {
        public string UserId { get; set; }
        public string UserToken { get; set; }
        public string AppId { get; set; } = (string)Application.Current.Resources["AuthId"];
        public int Version { get; set; }
    }
}
