namespace Storage.Server.Dal.Auth.Entites
{
    /// <summary>
    /// Тип сортировки пользователей
    /// </summary>
    public enum UserSortField
    {
        /// <summary>
        /// По логину.
        /// </summary>
        Login,

        /// <summary>
        /// По имени.
        /// </summary>
        Name,

        /// <summary>
        /// По адресу эл. почты.
        /// </summary>
        Email,

        /// <summary>
        /// По фамилии.
        /// </summary>
        Surname,

        /// <summary>
        /// По подразделению.
        /// </summary>
        Department,

        /// <summary>
        /// По компании.
        /// </summary>
        Company,

        /// <summary>
        /// По городу.
        /// </summary>
        City,

        /// <summary>
        /// По полному имени.
        /// </summary>
        FullName,

        /// <summary>
        /// По последней авторизации.
        /// </summary>
        Timestamp,
    }
}
