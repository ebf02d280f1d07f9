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
        Embedded = 1
    }
}
