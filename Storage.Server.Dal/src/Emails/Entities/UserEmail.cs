/*
 * UserEmail holds one mail account with its EmailServer, an optional parent account, and a status,
 * timestamp and error for each channel: SMTP, IMAP send, IMAP sync and POP. It also keeps IMAP
 * auth failure fields. The Set...Status methods update a channel and raise its ...Changed flag, so
 * a caller can see which channels this instance changed. IsImap and IsPop3 read host and port from
 * the attached server. UserEmailData is a flat form with the server columns inline.
 */
using System.Diagnostics;
using System.Text.Json.Serialization;
using Storage.Server.Contracts;
using Storage.Server.Contracts.Emails;
using Storage.Server.Contracts.Entities.Email;

namespace Storage.Server.Dal.Emails.Entities
{
    /// <summary>
    /// The debugger shows an instance by its Email value.
    /// </summary>
    [DebuggerDisplay("{Email}")]
    public sealed class UserEmail
    {
        public long Id { get; set; }
        public string Login { get; set; }
        public string Email { get; set; }
        public string Name { get; set; }
        public string Password { get; set; }
        public long UserId { get; set; }
        public EmailServer EmailServer { get; set; }
        public AccessType AccessType { get; set; }
        public EmailType Type { get; set; }
        public UserEmail Parent { get; set; }
        public long? ParentId { get; set; }
        public ItemOrigin EmailOrigin { get; set; }
        public EmailProtocolConnectionStatus SmtpStatus { get; set; }
        public DateTime SmtpStatusTimestamp { get; set; }
        public string SmtpError { get; set; }
        public EmailProtocolConnectionStatus ImapSendStatus { get; set; }
        public DateTime ImapSendStatusTimestamp { get; set; }
        public string ImapSendError { get; set; }
        public EmailProtocolConnectionStatus ImapSyncStatus { get; set; }
        public DateTime ImapSyncStatusTimestamp { get; set; }
        public string ImapSyncError { get; set; }
        public EmailProtocolConnectionStatus PopStatus { get; set; }
        public DateTime PopStatusTimestamp { get; set; }
        public string PopError { get; set; }
        /// <summary>
        /// These are the same count and blocked flag that ImapAuthFailureResult carries, plus the
        /// last auth error text.
        /// </summary>
        public int ImapAuthFailCount { get; set; }
        public bool ImapAuthBlocked { get; set; }
        public string ImapAuthError { get; set; }

        /// <summary>
        /// Moves the timestamp only when the status really changes, so repeating a status keeps the
        /// time of its first change. An error is stored only when it is non-empty and differs
        /// ignoring case, so passing null never clears SmtpError. With "timeout" stored, the same
        /// status plus "TIMEOUT" changes nothing and leaves the flag as it was. The same status
        /// plus "auth failed" replaces the error and sets the flag without moving the timestamp.
        /// </summary>
        public void SetSmtpStatus(EmailProtocolConnectionStatus status, DateTime dt, string error = null)
        {
            if (SmtpStatus != status)
            {
                SmtpStatus = status;
                SmtpStatusTimestamp = dt;
                SmtpStatusChanged = true;
            }

            if (!string.IsNullOrEmpty(error) && !string.Equals(SmtpError, error, StringComparison.OrdinalIgnoreCase))
            {
                SmtpError = error;
                SmtpStatusChanged = true;
            }
        }

        /// <summary>
        /// Applies the same rules as SetSmtpStatus to the IMAP send status, timestamp, error and
        /// flag.
        /// </summary>
        public void SetImapSendStatus(EmailProtocolConnectionStatus status, DateTime dt, string error = null)
        {
            if (ImapSendStatus != status)
            {
                ImapSendStatus = status;
                ImapSendStatusTimestamp = dt;
                ImapSendStatusChanged = true;
            }

            if (!string.IsNullOrEmpty(error) && !string.Equals(ImapSendError, error, StringComparison.OrdinalIgnoreCase))
            {
                ImapSendError = error;
                ImapSendStatusChanged = true;
            }
        }

        /// <summary>
        /// Applies the same rules as SetSmtpStatus to the POP status, timestamp, error and flag.
        /// </summary>
        public void SetPop3Status(EmailProtocolConnectionStatus status, DateTime dt, string error = null)
        {
            if (PopStatus != status)
            {
                PopStatus = status;
                PopStatusTimestamp = dt;
                PopStatusChanged = true;
            }

            if (!string.IsNullOrEmpty(error) && !string.Equals(PopError, error, StringComparison.OrdinalIgnoreCase))
            {
                PopError = error;
                PopStatusChanged = true;
            }
        }

        /// <summary>
        /// The Set...Status methods only ever set these flags to true and never back to false.
        /// JsonIgnore keeps them out of System.Text.Json output and input.
        /// </summary>
        [JsonIgnore]
        public bool SmtpStatusChanged { get; set; }
        [JsonIgnore]
        public bool ImapSendStatusChanged { get; set; }
        /// <summary>
        /// No method here updates ImapSyncStatus, so this flag and that status change only through
        /// their setters.
        /// </summary>
        [JsonIgnore]
        public bool ImapSyncStatusChanged { get; set; }
        [JsonIgnore]
        public bool PopStatusChanged { get; set; }


        /// <summary>
        /// EmailServer must be set, or a NullReferenceException is thrown. Returns true only for a
        /// non-empty ImapServer with a non-zero ImapPort, so a host with port 0 counts as no IMAP.
        /// </summary>
        public bool IsImap()
        {
            return !string.IsNullOrEmpty(EmailServer.ImapServer) && EmailServer.ImapPort != 0;
        }

        /// <summary>
        /// Applies the IsImap test to PopServer and PopPort, and also needs EmailServer to be set.
        /// </summary>
        public bool IsPop3()
        {
            return !string.IsNullOrEmpty(EmailServer.PopServer) && EmailServer.PopPort != 0;
        }
    }

    /// <summary>
    /// A flat account row that puts the server's hosts, ports, connection and login types, Domains,
    /// Json and IntegrationType beside the account columns. ServerId is nullable here, and Type is
    /// an int rather than EmailType.
    /// </summary>
    public sealed class UserEmailData
    {
        public long Id { get; set; }
        public string Email { get; set; }
        public string Login { get; set; }
        public string Password { get; set; }
        public long UserId { get; set; }
        public long? ServerId { get; set; }
        public string ImapServer { get; set; }
        public int ImapPort { get; set; }
        public string SmtpServer { get; set; }
        public int SmtpPort { get; set; }
        public string PopServer { get; set; }
        public int PopPort { get; set; }
        public int PopConnectionType { get; set; }
        public int SmtpConnectionType { get; set; }
        public int ImapConnectionType { get; set; }
        public int CustomerId { get; set; }
        public int Type { get; set; }
        public long? ParentId { get; set; }
        public EmailProtocolConnectionStatus SmtpStatus { get; set; }
        public DateTime SmtpStatusTimestamp { get; set; }
        public string SmtpError { get; set; }
        public EmailProtocolConnectionStatus ImapSendStatus { get; set; }
        public DateTime ImapSendStatusTimestamp { get; set; }
        public string ImapSendError { get; set; }
        public EmailProtocolConnectionStatus ImapSyncStatus { get; set; }
        public DateTime ImapSyncStatusTimestamp { get; set; }
        public string ImapSyncError { get; set; }
        public int ImapAuthFailCount { get; set; }
        public bool ImapAuthBlocked { get; set; }
        public string ImapAuthError { get; set; }
        public EmailProtocolConnectionStatus PopStatus { get; set; }
        public DateTime PopStatusTimestamp { get; set; }
        public string PopError { get; set; }
        public string ServerName { get; set; }
        public EmailLoginType SmtpLoginType { get; set; }
        public EmailLoginType ImapLoginType { get; set; }
        public string Domains { get; set; }
        public string Json { get; set; }
        public EmailServerIntegrationType IntegrationType { get; set; }
    }
}
