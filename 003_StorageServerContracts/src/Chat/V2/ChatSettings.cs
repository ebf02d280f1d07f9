using System;

namespace Storage.Server.Contracts.Chat.V2
{
    /// <summary>
    /// Bit flags, so new members must use the next free power of two.
    /// </summary>
    [Flags]
    public enum ChatSettings
    {
        EnableLink = 1,
        AllowInviteAllMembers = 1 << 1
    }
}
