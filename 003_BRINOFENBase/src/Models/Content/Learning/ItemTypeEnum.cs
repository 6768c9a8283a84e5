namespace BRINOFEN.Base.Models.Content.Learning
{
    /// <summary>
    /// Enum ItemTypeEnum
    /// </summary>
    public enum ItemTypeEnum
    {
        /// <summary>
        /// The CPD
        /// </summary>
        CPD = 0,
        /// <summary>
        /// The mcq
        /// </summary>
        MCQ,
        /// <summary>
        /// To do
        /// </summary>
        ToDo,
        /// <summary>
        /// The note
        /// </summary>
        Note
    }
}
