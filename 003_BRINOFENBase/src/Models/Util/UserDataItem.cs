using System;

namespace BRINOFEN.Base.Models.Util
{
    /// <summary>
    /// A saved note or bookmark as the profile page lists it: the UserContent Id, its article, the
    /// note's title, when it was saved and the name of the article's issue.
    /// </summary>
    public class UserDataItem
    {
        public string Id { get; set; }
        public string ArticleId { get; set; }
        public string Name { get; set; }
        public DateTime Date { get; set; }
        public string ParentName { get; set; }
    }
}
