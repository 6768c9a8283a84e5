/*
 * Pairs an article id with a reference id, visible only inside this assembly.
 */
namespace BRINOFEN.Base.Messages
{
    internal class LoadReferenceMessage
    {
        public string ArticleId { get; set; }
        public string ReferenceId { get; set; }
    }
}
