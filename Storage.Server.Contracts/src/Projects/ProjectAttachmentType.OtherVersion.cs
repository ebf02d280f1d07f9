namespace Storage.Server.Contracts.Projects
{
    /// <summary>
    /// Указывает тип вложения
    /// </summary>
    public enum ProjectAttachmentType
    {
        /// <summary>
        /// Любой файл из файлового менеджера
        /// </summary>
        Default = 0,

        /// <summary>
        /// Вложение только из диска текущего пользователя. Предназначен для вложений комментариев
        /// </summary>
        Embedded = 1
    }
}
