/*
 * Parses a room type name, returning null for empty text or text that fails to parse.
 */
using System;

namespace Storage.Server.Contracts.Chat.Entities
{
    public static class ChatRoomInfoTypes
    {
        public static ChatRoomInfoTypesEnum? Get(string value)
        {
            if (string.IsNullOrEmpty(value))
            {
                return null;
            }

            // Ignores case, so "group" yields Group; integer text also parses, "3" giving Channel.
            if (!Enum.TryParse(value, true, out ChatRoomInfoTypesEnum i))
            {
                return null;
            }

            return i;
        }
    }
}
