/*
 * Wraps a UserEmail and, for each protocol (SMTP, IMAP send, IMAP sync and POP3), writes the new
 * connection status, timestamp and error into it only when they differ, then raises that
 * protocol's changed flag. The flags stay raised across calls until ResetStatusChanged, which also
 * clears Handled.
 */
using Storage.Server.Contracts.Emails;

namespace Storage.Server.Dal.Emails.Entities
{
    public sealed class UserEmailStatusHolder
    {
        public UserEmailStatusHolder(UserEmail email)
            => Email = email;

        public UserEmail Email { get; }

        public bool SmtpStatusChanged { get; private set; }

        public bool ImapSendStatusChanged { get; private set; }

        public bool ImapSyncStatusChanged { get; private set; }

        public bool PopStatusChanged { get; private set; }

        public bool Handled { get; set; }

        /// <summary>
        /// The timestamp moves only on a status change. An error is stored only when it is
        /// non-empty and differs ignoring case, so null never clears an old error, and "Timeout"
        /// over "timeout" changes nothing.
        /// </summary>
        public void SetSmtpStatus(EmailProtocolConnectionStatus status, DateTime dt, string? error = null)
        {
            if (Email.SmtpStatus != status)
            {
                Email.SmtpStatus = status;
                Email.SmtpStatusTimestamp = dt;
                SmtpStatusChanged = true;
            }

            if (!string.IsNullOrEmpty(error) && !string.Equals(Email.SmtpError, error, StringComparison.OrdinalIgnoreCase))
            {
                Email.SmtpError = error;
                SmtpStatusChanged = true;
            }
        }

        /// <summary>
        /// Unlike the other setters, a status change also overwrites the error and clears it when
        /// none is given. With the status unchanged, a different non-empty error replaces the
        /// stored one, and status None with no error clears it: a stored "x" with (None, null) is
        /// cleared, while another unchanged status with null keeps "x".
        /// </summary>
        public void SetImapSendStatus(EmailProtocolConnectionStatus status, DateTime dt, string? error = null)
        {
            var newError = (string.IsNullOrEmpty(error)) ? null : error;
            if (Email.ImapSendStatus != status)
            {
                Email.ImapSendStatus = status;
                Email.ImapSendStatusTimestamp = dt;
                Email.ImapSendError = newError;
                ImapSendStatusChanged = true;
            }
            else
            {
                if (newError != null || (status == EmailProtocolConnectionStatus.None))
                {
                    if (!string.Equals(Email.ImapSendError, newError, StringComparison.OrdinalIgnoreCase))
                    {
                        Email.ImapSendError = newError;
                        ImapSendStatusChanged = true;
                    }
                }
            }
        }

        /// <summary>
        /// Same rules as SetSmtpStatus, applied to the IMAP sync fields.
        /// </summary>
        public void SetImapSyncStatus(EmailProtocolConnectionStatus status, DateTime dt, string? error = null)
        {
            if (Email.ImapSyncStatus != status)
            {
                Email.ImapSyncStatus = status;
                Email.ImapSyncStatusTimestamp = dt;
                ImapSyncStatusChanged = true;
            }
            if (!string.IsNullOrEmpty(error) && !string.Equals(Email.ImapSyncError, error, StringComparison.OrdinalIgnoreCase))
            {
                Email.ImapSyncError = error;
                ImapSyncStatusChanged = true;
            }
        }

        /// <summary>
        /// Same rules as SetSmtpStatus, for the POP fields.
        /// </summary>
        public void SetPop3Status(EmailProtocolConnectionStatus status, DateTime dt, string? error = null)
        {
            if (Email.PopStatus != status)
            {
                Email.PopStatus = status;
                Email.PopStatusTimestamp = dt;
                PopStatusChanged = true;
            }

            if (!string.IsNullOrEmpty(error) && !string.Equals(Email.PopError, error, StringComparison.OrdinalIgnoreCase))
            {
                Email.PopError = error;
                PopStatusChanged = true;
            }
        }

        /// <summary>
        /// Clears only the flags and Handled; values already written to Email stay.
        /// </summary>
        public void ResetStatusChanged()
        {
            PopStatusChanged = false;
            SmtpStatusChanged = false;
            ImapSendStatusChanged = false;
            ImapSyncStatusChanged = false;
            Handled = false;
        }
    }
}
