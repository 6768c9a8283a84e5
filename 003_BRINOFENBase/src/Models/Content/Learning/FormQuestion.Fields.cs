/*
 * Private backing fields for a form question's text, answer and chosen option.
 */
namespace BRINOFEN.Base.Models.Content.Learning
{
    public partial class FormQuestion
    {
        private string _questionText;
        private string _questionAnswer;
        private string _selectedOption;
    }
}
