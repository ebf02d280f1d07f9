namespace Storage.Server.Services.Settings.Entities
{
    /// <summary>
    /// Implicit values from Default at 0 to Contact at 5; add new members only at the end.
    /// </summary>
    public enum TabType
    {
        /// <summary>
        /// Default
        /// </summary>
        Default,

        /// <summary>
        /// Document
        /// </summary>
        Document,

        /// <summary>
        /// Календарь
        /// </summary>
        Calendar,

        /// <summary>
        /// Reception
        /// </summary>
        Reception,

        /// <summary>
        /// Рейтинг
        /// </summary>
        Rating,
        Contact
    }
}
