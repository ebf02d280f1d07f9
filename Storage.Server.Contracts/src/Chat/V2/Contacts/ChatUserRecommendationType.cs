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
        System,
        /// <summary>Name of ContactList used by another version's 009 TryFindUserRecommendationMessageHandler (found by the phones of the imported contact list)</summary>
        FromPhone = ContactList,
        /// <summary>Name of FriendsOf used by another version's 009 TryFindUserRecommendationMessageHandler (found in the relations of the user's contacts)</summary>
        FromRelation = FriendsOf,
        /// <summary>Name of Company used by another version's 009 TryFindUserRecommendationMessageHandler (found in the company's contact index)</summary>
        Search = Company
    }
}
