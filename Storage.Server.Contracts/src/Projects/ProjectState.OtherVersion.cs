namespace Storage.Server.Contracts.Projects
{
    /// <summary>
    /// Перечень возможных состояний проектов
    /// </summary>
    public enum ProjectState
    {
        /// <summary>
        /// Состояние не определено
        /// </summary>
        Unknown = 0, 

        /// <summary>
        /// Активен
        /// </summary>
        Active = 1, 

        /// <summary>
        /// В архиве
        /// </summary>
        Archive = 2,

        /// <summary>
        /// В архиве - только корень
        /// </summary>
        ArchiveParent = Archive << 1,

        /// <summary>
        /// Удален - только корень
        /// </summary>
        DeleteParent = ArchiveParent << 1,

        /// <summary>
        /// Удален
        /// </summary>
        Delete = DeleteParent << 1,

        /// <summary>
        /// Удален из архива
        /// </summary>
        DeleteFromArchive = Delete + Archive,

        /// <summary>
        /// The values are built by shifts, so Archive = 2, ArchiveParent = 4, DeleteParent = 8 and
        /// Delete = 16. The combined states are DeleteFromArchive = 18 and DeleteParentArchive =
        /// 20, which is Delete plus the archive parent marker, as the archive operation type has it.
        /// </summary>
        DeleteParentArchive = Delete + ArchiveParent
    }
}
