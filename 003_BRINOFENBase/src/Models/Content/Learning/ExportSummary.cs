/*
 * Export request payload holding the recipient email, user content entries, user information, app
 * version and app id, written under the JSON names in the attributes. SendToSelfOnly and
 * ExportContentType carry no attribute, so Json.NET uses their property names.
 */
using System.Collections.Generic;
using BRINOFEN.Base.Models.User;
using Newtonsoft.Json;

namespace BRINOFEN.Base.Models.Content.Learning
{
    public class ExportSummary
    {
        [JsonProperty("email")]
        public string Email { get; set; }
        [JsonProperty("UserContent")]
        public List<UserContent> UserContent { get; set; }
        [JsonProperty("UserInfo")]
        public UserInformation UserInfo { get; set; }
        [JsonProperty("AppVersion")]
        public int AppVersion { get; set; }
        [JsonProperty("AppId")]
        public string AppId { get; set; }
        public bool SendToSelfOnly { get; set; }
        public int ExportContentType { get; set; }
    }
}
