namespace Storage.Server.Contracts.Projects
{
    /// <summary>
    /// Who can see a saved filter.
    /// </summary>
    public enum ProjectSavedFilterVisibility
    {
        /// <summary>
        /// Личный.
        /// </summary>
        Private = 0,

        /// <summary>
        /// Из проекта.
        /// </summary>
        Project = 1
    }
}
