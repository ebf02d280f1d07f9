/*
 * Holds a public key registered for a jid and device, with the key's uuid and a timestamp.
 */
using System;

// ReSharper disable once CheckNamespace
namespace Storage.Server.Contracts.Chat
{
    public class PublicKeyItem
    {
        public string Jid { get; set; }
        public string DeviceId { get; set; }
        public string PublicKey { get; set; }
        public string PublicKeyUuid { get; set; }
        public DateTime DateTime { get; set; }
    }
}
