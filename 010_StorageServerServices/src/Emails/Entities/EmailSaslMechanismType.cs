using System;

namespace Storage.Server.Services.Emails.Entities
{
    /// <summary>
    /// Smtp = 0 cannot be combined as a flag, so the values behave as plain choices.
    /// </summary>
    [Flags]
    public enum EmailSaslMechanismType
    {
        Smtp = 0,
        Imap = 1
    }
}
