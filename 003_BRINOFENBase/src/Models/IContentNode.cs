/*
 * Minimal content node contract: a string Id, which BaseRepositoryAsync.GetQueryAsync requires of
 * its result types.
 */
namespace BRINOFEN.Base.Models
{
    public interface IContentNode
    {
        string Id { get; set; }
    }
}
