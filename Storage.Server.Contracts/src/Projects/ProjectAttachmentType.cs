namespace Storage.Server.Contracts.Projects
{
    /// <summary>
    /// Embedded attachments are inside the description.
    /// </summary>
    public enum ProjectAttachmentType
    {
        // стандартное вложение
        Default = 0,
        // встроенное в описании
        Embedded = 1,
        // файл, вложенный как обычное вложение (ProjectController другой версии): то же, что Default
        Digital = Default
    }
}
