using System;
using System.Collections.Generic;
using BRINOFEN.Base.Models.Profile;

namespace BRINOFEN.Base.Models.User
{
    // The bodies the user-data server takes and returns.

    /// <summary>
    /// One note or CPD record as the server keeps it.
    /// </summary>
    public class UserContentModel
    {
        public int Id { get; set; }
        public Guid ArticleId { get; set; }
        public Guid CpdGuid { get; set; }
        public object Content { get; set; }
        public string UserId { get; set; }
        public string Name { get; set; }
        public DateTime UpdateDate { get; set; }
        public string ContentType { get; set; }
        public bool Deleted { get; set; }
    }

    /// <summary>
    /// The profile fields that travel with the user's records.
    /// </summary>
    public class UserInformation
    {
        public string Name { get; set; }
        public string VALMEMEXMembershipNumber { get; set; }
        public string GPhCRegistrationNumber { get; set; }
        public string AreaOfPractice { get; set; }
        public DateTime? DateOfRegistration { get; set; }
        public string Location { get; set; }
        public string Email { get; set; }
        public int VALMEMEXUserId { get; set; }
        public string CPDYear { get; set; }
        public string ActiveCPDYear { get; set; }
    }

    /// <summary>
    /// Upload body: the user's records and profile with the phone's time stamp.
    /// </summary>
    public class UserContentDataRequestModel
    {
        public string Id { get; set; }
        public string AppId { get; set; }
        public int AppVersion { get; set; }
        public string ClientTimeStamp { get; set; }
        public string Email { get; set; }
        public string UserId { get; set; }
        public List<UserContentModel> UserContent { get; set; }
        public UserInformation UserInfo { get; set; }
        public AppUser User { get; set; }
    }

    /// <summary>
    /// Download request: whose records to send.
    /// </summary>
    public class UserInfoRequestModel
    {
        public string AppId { get; set; }
        public string UserId { get; set; }
        public string DeprecatedUserId { get; set; }
        public DateTime TimeStamp { get; set; }
    }

    /// <summary>
    /// Download reply: the user's records and profile.
    /// </summary>
    public class TimeStampedUserContent
    {
        public List<UserContentModel> UserContentData { get; set; }
        public UserInformation UserInformation { get; set; }
    }
}
