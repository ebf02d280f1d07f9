namespace Storage.Server.Contracts.Projects
{
    /// <summary>
    /// Режимы прохождения спринтов
    /// </summary>
    public enum ProjectSprintStatus
    {
        /// <summary>
        /// Default (0) for a sprint that has not started.
        /// </summary>
        None,

        /// <summary>
        /// Спринт начался
        /// </summary>
        Start,

        /// <summary>
        /// Спринт закончился
        /// </summary>
        End,
    }
}
