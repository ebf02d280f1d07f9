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
        NoRelationDisableInvite = -4,
        /// <summary>Another version's relation of a chat owner to a member he added, who may message him (009 AddUserMemberMessageHandler); new value.</summary>
        HavePosMessageSending = 7,
        /// <summary>Another version's relation of a member added to a chat to its owner, without pushes (009 AddUserMemberMessageHandler); new value.</summary>
        NotSendingPushMessages = 8,
        /// <summary>Mirror row of a contact who approved my invite, kept apart from Approved so each side can tell who approved; from another version's UserRelationManager (004 Managers); new value.</summary>
        IncomingRequestApproved = 9,
        /// <summary>Listed with the approved states by another version's UserRelationManager (004 Managers) (GetUsersApprovedByContactList); new value.</summary>
        OutgoingRequestApproved = 10,
        /// <summary>Invite sent again: set on the other user's row; from another version's UserRelationManager (004 Managers); new value.</summary>
        Reinvite = 11,
        /// <summary>Following a contact; a state that another version's 006 ChatUserContactsController.UpdateRelationState accepts; new value.</summary>
        Follow = 12,
        /// <summary>Approved by the contact; a state that another version's 006 ChatUserContactsController.UpdateRelationState accepts; new value.</summary>
        ApprovedByContact = 13,
        /// <summary>Blocked by the contact (negative: a refused relation); a state that another version's 006 ChatUserContactsController.UpdateRelationState accepts; new value.</summary>
        BlockedByContact = -5,
        /// <summary>Blocked on mobile (negative: a refused relation); a state that another version's 006 ChatUserContactsController.UpdateRelationState accepts; new value.</summary>
        BlockedMobile = -6,
        /// <summary>Name of Imported used by another version's 009 ImportContactMessageHandler (a contact taken from the imported list)</summary>
        None = Imported,
        /// <summary>Name of ApprovedByContactList used by another version's 009 ImportContactMessageHandler (both users hold each other in their contact lists)</summary>
        SyncContacts = ApprovedByContactList,
        /// <summary>Name of Approved used by another version's 009 TryFindUserRecommendationMessageHandler (a confirmed contact)</summary>
        Confirmed = Approved,
        /// <summary>Contact held by one side only; a state another version's 009 ImportContactMessageHandler reads; new value.</summary>
        IsOneWayContact = 14,
        /// <summary>Contact met in a chat; a state another version's 009 ImportContactMessageHandler reads; new value.</summary>
        PassedChat = 15,
        /// <summary>Contact met in a call; a state another version's 009 ImportContactMessageHandler reads; new value.</summary>
        PassedCall = 16
    }
}
