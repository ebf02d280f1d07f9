namespace Storage.Server.Contracts.Projects
{
    /// <summary>
    /// Формат фтдачи задач
    /// </summary>
    public enum TaskExportFormat
    {
        /// <summary>
        /// В формате Word
        /// </summary>
        Word = 0,

        /// <summary>
        /// В формате pdf
        /// </summary>
        Pdf = 1
    }
}
