using System;

namespace Storage.Server.Contracts.Chat.V2
{
    /// <summary>
    /// Bit flags, so new members must use the next free power of two.
    /// </summary>
    [Flags]
    public enum ChatSettings
    {
        /// <summary>No setting (006 ChatController.GetChatSetting of another version combines flags from it); zero, no bit.</summary>
        None = 0,
        EnableLink = 1,
        AllowInviteAllMembers = 1 << 1,
        /// <summary>Only administrators delete messages (a personal chat made by 009 InviteContactsMessageHandler of another version); new value</summary>
        OnlyAdminCanDeleteMessages = 1 << 2
    }
}
