namespace Storage.Dal.Postgre.Impl;

/// <summary>
/// Names of the tables and table types that the chat repositories put into their SQL. A name that
/// the SQL writes without quotes (public.{name}) carries its own quotes, so that the mixed-case
/// name of the schema is kept.
/// </summary>
public static class ConstsDatabase
{
    public static class Tables
    {
        public const string PUBLICKEYSTORAGE = "PublicKeyStorage";

        public const string DEVICES = "Devices";

        public const string ENTITY_SESSION_KEY_STORAGE = "EntitySessionKeyStorage";

        public const string LIST_OF_STRINGS = "ListOfStrings";

        public const string CHAT_INVITE_TYPE = "ChatInviteType";

        public const string CHAT_INVITE = "\"ChatInvites\"";

        public const string CHATS = "\"Chats\"";

        public const string USERS = "\"Users\"";
    }
}
