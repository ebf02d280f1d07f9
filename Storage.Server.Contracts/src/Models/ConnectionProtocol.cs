using System;

namespace Storage.Server.Contracts.Models
{
    /// <summary>
    /// Protocols combine bitwise. For example, CalDav|CardDav is 0b101, or 5.
    /// </summary>
    [Flags]
    public enum ConnectionProtocol
    {
        Unknown     = 0b_000,
        CalDav      = 0b_001,
        WebDav      = 0b_010,
        CardDav     = 0b_100,

        /// <summary>No protocol (UserInfoController of another version): the same as Unknown.</summary>
        None        = Unknown
    }
}
