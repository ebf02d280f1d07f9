/*
 * Stores a symmetric session key value for a jid, tied to a public key uuid and a key uuid, with
 * its creation time.
 */
using System;

// ReSharper disable once CheckNamespace
namespace Storage.Server.Contracts.Chat
{
    public class SessionKeyItem
    {
        public string Jid { get; set; }
        public string PublicKeyUuid { get; set; }
        public string SymKeyUuid { get; set; }
        public string SymKeyValue { get; set; }
        public DateTime DateTime { get; set; }
        /// <summary>
        /// Computed rather than stored: a DateTime at 10:00 on day N gives 10:00 on day N+7.
        /// </summary>
        public DateTime ExpirationDate
        {
            get
            {
                return DateTime.AddDays(7);
            }
        }
    }
}
