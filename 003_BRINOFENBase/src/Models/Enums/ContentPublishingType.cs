/*
 * Kinds of content publishing: none, or issue-, feed- or tag-based variants.
 */
namespace BRINOFEN.Base.Models.Enums
{
    public enum ContentPublishingType
    {
        None,
        IssueBasedTOC,
        IssueBased,
        FeedBased,
        TagBased
    }
}
