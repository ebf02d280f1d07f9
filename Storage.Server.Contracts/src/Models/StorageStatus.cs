namespace Storage.Server.Contracts.Models
{
    /// <summary>
    /// Status numbers that the PostgreSQL repositories compare with the "Status" column of
    /// Customers and Users; the same numbers as UserStatus.
    /// </summary>
    public enum StorageStatus
    {
        /// <summary> Soft-deleted row </summary>
        Deleted = (int)UserStatus.Deleted,

        /// <summary> Active row </summary>
        ActiveStatus = (int)UserStatus.Active,

        /// <summary> Signed up (invited) but not activated yet </summary>
        SignUpStatus = (int)UserStatus.Invited
    }
}
