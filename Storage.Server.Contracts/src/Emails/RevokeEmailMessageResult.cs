namespace Storage.Server.Contracts.Emails
{
    /// <summary>
    /// Values are implicit, so Failed is 0 and is the default result.
    /// </summary>
    public enum RevokeEmailMessageResult
    {
        /// <summary> Ошибка получения результата </summary>
        Failed,

        /// <summary> Письмо отозвано </summary>
        Success,

        /// <summary> Результата в данный момент нет </summary>
        Pending
    }

    /// <summary>
    /// None is 0 and means there is no failure reason.
    /// </summary>
    public enum RevokeEmailMessageFailureReason
    {
        /// <summary> Предпреждения </summary>
        None,

        /// <summary>  Получатель не внутренний </summary>
        NotInternal,

        /// <summary> Письмо прочитанно адресатом </summary>
        ProcessedByUser,

        /// <summary> Истекло время на отзыв </summary>
        Timeout,

        /// <summary> Прочая ошибка </summary>
        Other,

        /// <summary> The recipient deleted the message before opening it (004 EmailFetchService); the next value </summary>
        RevokedBeforeOpen
    }
}
