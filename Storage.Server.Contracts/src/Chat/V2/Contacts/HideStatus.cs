namespace Storage.Server.Contracts.Chat.V2.Contacts
{
    /// <summary>
    /// Видимость поля контакта в связи или рекомендации (004 ContactAccessService): показывается, скрыто для меня,
    /// скрыто для всех. Stored in the Hide* columns of ChatUserRelations and ChatUserRecommendations (sql/015).
    /// </summary>
    public enum HideStatus
    {
        Showing = 0,
        HideForMe = 1,
        HideForAll = 2
    }
}
