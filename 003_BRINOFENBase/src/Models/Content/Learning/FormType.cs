namespace BRINOFEN.Base.Models.Content.Learning
{
    /// <summary>
    /// Enum FormType
    /// </summary>
    public enum FormType
    {
        /// <summary>
        /// The null
        /// </summary>
        Null = 0,
        /// <summary>
        /// The planned learning
        /// </summary>
        PlannedLearning,
        /// <summary>
        /// The unplanned learning
        /// </summary>
        UnplannedLearning,
        /// <summary>
        /// The mcq
        /// </summary>
        MCQ,
        /// <summary>
        /// The peer discussion
        /// </summary>
        PeerDiscussion,
        /// <summary>
        /// The reflective account
        /// </summary>
        ReflectiveAccount,
        /// <summary>
        /// The notes bookmarks
        /// </summary>
        NotesBookmarks,
        /// <summary>
        /// The Form Type
        /// </summary>
        CPDFormSelect,
        /// <summary>
        /// The formal
        /// </summary>
        Formal,
        /// <summary>
        /// The informal
        /// </summary>
        Informal,
        /// <summary>
        /// The CPD record forms that the CPD options page opens
        /// </summary>
        Reflections,
        AppliedKnowledgeOrCriticalAppraisal,
        EducationActivity,
        TrainingOutsideOfWork,
        TrainingInWork,
    }
}
