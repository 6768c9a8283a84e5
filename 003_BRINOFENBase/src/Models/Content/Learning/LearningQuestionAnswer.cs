/*
 * One question with its answer, where the question text maps to the JSON property Question.
 */
using Newtonsoft.Json;

namespace BRINOFEN.Base.Models.Content.Learning
{
    public class LearningQuestionAnswer : IContentNode
    {
        public string Id { get; set; }
        [JsonProperty("Question")]
        public string QuestionText { get; set; }
        public string Answer { get; set; }
    }
}
