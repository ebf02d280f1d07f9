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
        Imap = 1,
        /// <summary> Both protocols, a new free bit (004 EmailSessionPool asks for the SMTP and IMAP mechanisms at once) </summary>
        All = 2
    }
}
