namespace Storage.Server.Contracts.ServerSettings
{
    /// <summary>
    /// None (0) forbids external links, so an unset rule forbids them.
    /// </summary>
    public enum ExternalLinkRuleDirectory
    {
        /// <summary>
        /// Нельзя
        /// </summary>
        None = 0,
        /// <summary>
        /// Личные документы
        /// </summary>
        MyDocuments = 1,
        /// <summary>
        /// Рабочие группы
        /// </summary>
        Rooms = 2,
        /// <summary>
        /// Общие документы
        /// </summary>
        Common = 3
    }
}
