/*
 * Holds a server key with a settable status and timestamp; the key is fixed at construction.
 */
using System;

namespace Storage.Server.Services.Impl.Emails.Sending
{
    internal class SmtpServerStatus
    {
        public SmtpServerStatus(string serverKey) => ServerKey = serverKey;

        public string ServerKey { get; }
        public ServerStatus Status { get; set; }
        public DateTime Timestamp { get; set; }
    }
}
