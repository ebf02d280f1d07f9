namespace Storage.Server.Dal.Auth.Entities
{
    /// <summary>
    /// Numeric values are explicit, so stored or transmitted sort codes keep their meaning if
    /// members are reordered.
    /// </summary>
    public enum UserSortField
    {
        Login = 0,
        Name = 1,
        Email = 2,
        Surname = 3,
        Department = 4,
        Company = 5,
        City = 6,
        FullName = 7,
        Timestamp = 8,
        /// <summary> By id (004 AddressBookService); the next free value </summary>
        Id = 9
    }
}
