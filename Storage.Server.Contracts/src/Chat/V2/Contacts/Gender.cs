namespace Storage.Server.Contracts.Chat.V2.Contacts
{
    /// <summary>
    /// Values are implicit, with None as 0. Reordering the members changes the stored codes.
    /// </summary>
    public enum Gender
    {
        /// <summary>Не указано</summary>
        None,
        /// <summary>Мужской</summary>
    Male,
        /// <summary>Женский</summary>
        Female,
        /// <summary>Не указано: то же, что None (UserProfileService другой версии)</summary>
        NotSpecified = None
    }
}
