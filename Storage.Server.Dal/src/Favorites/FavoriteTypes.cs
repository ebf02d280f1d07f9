/*
 * Lists the kinds of item that can be marked as a favorite, each with a fixed integer code.
 */
namespace Storage.Server.Dal.Favorites
{
    /// <summary>
    /// Типы избранных типов
    /// </summary>
    public enum FavoriteTypes
    {
        Unknown = 0,
        File = 1,
        Document = 2,
        Directory = 3,
        Customer = 4,
        User = 5,
        Favorite = 6,
        Event = 7,
        Call = 8,
        Visitor = 9,
        /// <summary>
        /// Codes are set explicitly and jump here (9 to 14), so a new member needs its own unused
        /// value.
        /// </summary>
        Calendar = 14,
        Contact = 15,
        Application = 16,
        DocumentLabel = 19,
        OfflineDocument = 30,
        EmailFolder     = 31,
        EmailMessage    = 32,
        EmailAttachment = 33,
        Role = 34,
        EventParticipant = 35,
        AddressBook = 36,
    }
}
