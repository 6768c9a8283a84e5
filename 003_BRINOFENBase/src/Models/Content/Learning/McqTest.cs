/*
 * SQLite row in table MCQTest that ties a test to an article and a user. It stores the questions
 * as one string, the availability date as text, the required score, the pass state and the attempt
 * count.
 */
using SQLite;

namespace BRINOFEN.Base.Models.Content.Learning
{
    [Table("MCQTest")]
    public class McqTest : IContentNode
    {
        public string Id { get; set; }
        public string ArticleId { get; set; }
        public string UserId { get; set; }
        public string Questions { get; set; }
        public string DateAvailable { get; set; }
        public int ScoreNeeded { get; set; }
        public bool IsPassed { get; set; }
        public int CountTaken { get; set; }
    }
}
