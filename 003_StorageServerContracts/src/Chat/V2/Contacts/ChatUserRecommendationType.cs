namespace Storage.Server.Contracts.Chat.V2.Contacts
{
    /// <summary> Типы рекомендаций контактов. </summary>
    public enum ChatUserRecommendationType
    {
        /// <summary> Обычный пользователь. </summary>
        Default,

        /// <summary> Рекомендованный по географической близости. </summary>
        Location,

        /// <summary> Рекомендованный по связям контактов. </summary>
        FriendsOf,

        /// <summary> Рекомендованный контактом. </summary>
        ContactList,

        /// <summary>
        /// These members have implicit values 4, 5 and 6. Inserting a member earlier in the list
        /// shifts them.
        /// </summary>
        Department,
        Company,
        System
    }
}
