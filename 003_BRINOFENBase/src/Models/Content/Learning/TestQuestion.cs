/*
 * One question with a yes/no answer, where JSON QuestionText and Answer fill Text and
 * CorrectAnswer. The user's answer and whether one was given are kept in separate fields.
 */
using Newtonsoft.Json;

namespace BRINOFEN.Base.Models.Content.Learning
{
    public class TestQuestion
    {
        public string Id { get; set; }
        public string MCQId { get; set; }
        [JsonProperty("QuestionText")]
        public string Text { get; set; }
        [JsonProperty("Answer")]
        public bool CorrectAnswer { get; set; } 
        public bool UserAnswer { get; set; }
        public bool UserHasAnswered { get; set; } 
    }
}
