namespace Storage.Server.Services.Emails
{
    /// <summary>
    /// Параметры удаления папки писем.
    /// </summary>
    public sealed class EmailFolderDeleteOptions
    {
        /// <summary>
        /// Следует ли доводить удаление папки до конца в фоне.
        /// По умолчанию включён.
        /// </summary>
        public bool Background { get; set; } = true;
    }
}
