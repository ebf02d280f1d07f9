/*
 * Lists address book kinds as bit flags that can be combined, where Main is zero and so sets no
 * bit.
 */
using System;

namespace Storage.Server.Dal.Addresses
{
    /// <summary>
    /// Тип адресной книги
    /// </summary>
    [Flags]
    public enum UserAddressBookType
    {
        Main = 0,
        User = 1,
        Favorite = 1 << 2,
        Organization = 1 << 3,
        Other = 1 << 4
    }
}
