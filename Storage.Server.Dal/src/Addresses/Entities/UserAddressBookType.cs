namespace Storage.Server.Dal.Addresses.Entities
{
    /// <summary>
    /// Типы контактов адресной книги
    /// </summary>
    public enum UserAddressBookType
    {
        /// <summary>
        /// Главный
        /// </summary>
        Main = 0,

        /// <summary>
        /// Сервисный
        /// </summary>
        User = 1,

        /// <summary>
        /// Favorite equals 4. From User on, the values are distinct single bits, and 2 is never
        /// used. Main is 0, so a bitwise test cannot detect it.
        /// </summary>
        Favorite = 1 << 2,

        /// <summary>
        /// Организация
        /// </summary>
        Organization = 1 << 3,

        /// <summary>
        /// Внешние вызовы
        /// </summary>
        Other = 1 << 4,

        /// <summary>
        /// Группа
        /// </summary>
        Group = 1 << 5,
        /// <summary>
        /// Private book; one per owner. The code gives no value: the next free bit, 64.
        /// </summary>
        Private = 1 << 6,
        /// <summary>
        /// Book of compromised addresses; one per owner. The code gives no value: the next free bit, 128.
        /// </summary>
        Compromised = 1 << 7,
        /// <summary>
        /// Chat contacts; one per owner. The code gives no value: the next free bit, 256.
        /// </summary>
        Chat = 1 << 8,
        /// <summary>
        /// Spam senders; one per owner. The code gives no value: the next free bit, 512.
        /// </summary>
        Spam = 1 << 9,
        /// <summary>
        /// Phone contacts; one per owner. The code gives no value: the next free bit, 1024.
        /// </summary>
        Phone = 1 << 10,
        /// <summary>
        /// E-mail contacts; one per owner. The code gives no value: the next free bit, 2048.
        /// </summary>
        Email = 1 << 11,
        /// <summary>
        /// System book; one per owner. The code gives no value: the next free bit, 4096.
        /// </summary>
        System = 1 << 12,
        /// <summary>
        /// Portal users; one per owner. The code gives no value: the next free bit, 8192.
        /// </summary>
        Portal = 1 << 13,
    }
}
