/*
 * Login request body in which Json.NET writes the two credentials as UserName and Password. AppId
 * and DeviceId both default to the AuthId application resource, read when the object is built.
 */
using Newtonsoft.Json;
using Xamarin.Forms;

namespace BRINOFEN.Base.Models.Auth
{
    public class AuthRequest
    {
        [JsonProperty("UserName")]
        public string CredentialOne { get; set; }
        [JsonProperty("Password")]
        public string CredentialTwo { get; set; }
        /// <summary>
        /// Needs Application.Current to exist at construction, and the cast fails if the resource
        /// is not a string.
        /// </summary>
        public string AppId { get; set; } = (string)Application.Current.Resources["AuthId"];
        public string DeviceId { get; set; } = (string)Application.Current.Resources["AuthId"];
        public string Version { get; set; }
    }
}
