namespace Storage.Server.Contracts.Chat.V2.Contacts
{
    /// <summary> Статус связей с пользоавтелем </summary>
    public enum ChatUserRelationState
    {
        /// <summary> Обычный контракт - взаимодействие между
        /// пользователями отексключено только приглашениями в контакты и распространением номера телефона </summary>
        Imported = 0,

        /// <summary> Приглашен в контакты<br />
        /// Выполняется при отправке приглашения.
        /// </summary>
        Invited = 1,

        /// <summary>Ожидает подтверждения приглашения пользователем</summary>
        WaitInviteApprove = 2,

        /// <summary> Приглашение просмотрено получателем. </summary>
        Viewed = 3,

        /// <summary> Потдвержденный контакт. Открыты все возможности канала. </summary>
        Approved = 4,

        /// <summary>
        /// This value sits between Approved and ApprovedByContactList.
        /// </summary>
        CallApproved = 5,

        /// <summary> Подтверженные контакты через сортировку в контакт листе. </summary>
        ApprovedByContactList = 6,

        /// <summary> Заблокированный контакт. </summary>
        Rejected = -1,

        /// <summary> Заблокированный контакт. </summary>
        Blocked = -2,

        /// <summary> Удаленный контакт. </summary>
        Deleted = -3,
        /// <summary>
        /// Negative values mark relations that are ended or refused. Rejected and Blocked are
        /// separate codes even though their summaries are identical.
        /// </summary>
        NoRelationDisableInvite = -4
    }
}
