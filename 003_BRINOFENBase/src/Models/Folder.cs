using System;
using System.Globalization;

namespace BRINOFEN.Base.Models
{
    /// <summary>
    /// Row of the Folder table: an issue (master folder), the root, or a sub folder.
    /// Columns are mapped by property name; ContentPublishingType holds the enum member's name.
    /// </summary>
    public class Folder : IContentNode
    {
        public string Id { get; set; }
        public string Name { get; set; }
        public string Summary { get; set; }
        public string ImageId { get; set; }
        public string WidgetLayoutId { get; set; }
        public string ChildNodeIds { get; set; }
        public bool IsMasterFolder { get; set; }
        public bool IsDownloaded { get; set; }
        public string PublishedDate { get; set; }
        public string UpdatedDate { get; set; }
        public string ContentPublishingType { get; set; }
        public string Group { get; set; }
        public bool Deleted { get; set; }

        public DateTime PublishedDateTime => DateText.Parse(PublishedDate);
        public DateTime UpdatedDateTime => DateText.Parse(UpdatedDate);
    }

    /// <summary>
    /// Reads the date text stored in the database ("yyyy-MM-dd HH:mm:ss.fff", or any other form
    /// DateTime can parse). Missing or unreadable text gives DateTime.MinValue.
    /// </summary>
    internal static class DateText
    {
        public static DateTime Parse(string value)
        {
            if (string.IsNullOrWhiteSpace(value))
                return DateTime.MinValue;

            if (DateTime.TryParseExact(value, "yyyy-MM-dd HH:mm:ss.fff", CultureInfo.InvariantCulture, DateTimeStyles.None, out var exact))
                return exact;

            if (DateTime.TryParse(value, CultureInfo.InvariantCulture, DateTimeStyles.None, out var invariant))
                return invariant;

            return DateTime.TryParse(value, out var local) ? local : DateTime.MinValue;
        }
    }
}
