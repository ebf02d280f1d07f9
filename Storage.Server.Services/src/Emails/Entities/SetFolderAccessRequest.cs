namespace Storage.Server.Services.Emails.Entities
{
    /// <summary>
    /// Запрос установки прав на почтовую папку (IMAP ACL): кому (идентификатор IMAP) и какие права
    /// (строка прав IMAP ACL, например "lrs").
    /// </summary>
    public sealed class SetFolderAccessRequest
    {
        public string Identifier { get; set; }

        public string Rights { get; set; }
    }
}
