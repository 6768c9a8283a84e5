/*
 * Holds a test's integer score and whether it was passed.
 */
namespace BRINOFEN.Base.Models.Content.Learning
{
    public class McqResult
    {
        public int TestScore { get; set; }
        public bool TestIsPassed { get; set; }
    }
}
