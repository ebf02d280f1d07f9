namespace Storage.Server.Contracts.Events
{
    /// <summary>
    /// None is 0, meaning no invitation has been sent.
    /// </summary>
    public enum AttendingType
    {
        /// <summary> Приглашение не отправлялось </summary>
        None = 0,

        /// <summary> Участник планирует присутствовать </summary>
        WillVisit = 1,

        /// <summary> Участник не планирует присутствовать </summary>
        NotVisit = 2,

        /// <summary> Приглашение принято в полном объеме </summary>
        VisitAll = 3,

        /// <summary> Статус неизвестен </summary>
        Maybe = 4
    }
}
