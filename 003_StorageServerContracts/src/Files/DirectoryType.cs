using System;

namespace Storage.Server.Contracts.Files
{
    [Flags]
    public enum DirectoryType
    {
        /// <summary>
        /// Unknown is -1, which has every bit set. Unknown.HasFlag(x) is therefore true for any x.
        /// </summary>
        Unknown = -1,
        Default = 0,
        /// <summary>No flag set; the same as Default.</summary>
        None = Default,
        Public = 1 << 0, // 1
        Private = 1 << 1, // 2
        Common = 1 << 2, //4
        SharedAccess = 1 << 3, // 8
        MyDocument = 1 << 4, // 16
        Photo = 1 << 5, // 32
        Video = 1 << 6, //64 
        Audio = 1 << 7, //128
        Virtual = 1 << 8, //256
        Favorite = 1 << 9, //512
        InProject = 1 << 10, //1024
        LastDocuments = 1 << 11, //2048
        Rooms = 1 << 12, //4096

        FileDepot = 1 << 13, //8192

        Room = 1 << 14, //16384

        /// <summary>
        /// Dialogs is 1&lt;&lt;15, or 32768.
        /// </summary>
        Dialogs = 1 << 15,
        /// <summary>
        /// Customer-wide root created once per customer from the patterns (OwnerId = -CustomerId).
        /// A bit of its own (no value is given by the code): 1&lt;&lt;16, or 65536.
        /// </summary>
        UserRoot = 1 << 16,
        /// <summary>
        /// Customer-wide archive created once per customer from the patterns (OwnerId = -CustomerId).
        /// A bit of its own (no value is given by the code): 1&lt;&lt;17, or 131072.
        /// </summary>
        Archive = 1 << 17,
        /// <summary>
        /// Filter value of a folder request: folders the owner has not excluded from sharing.
        /// A bit of its own (no value is given by the code): 1&lt;&lt;18, or 262144.
        /// </summary>
        ShareAllowed = 1 << 18,
        /// <summary>
        /// Customer-wide shared folders (OwnerId = -CustomerId), created once per customer on user import.
        /// A bit of its own (no value is given by the code): 1&lt;&lt;19, or 524288.
        /// </summary>
        Shareds = 1 << 19,
        /// <summary>
        /// Customer-wide inbox of the shared folders (OwnerId = -CustomerId), created once per customer on user import.
        /// A bit of its own (no value is given by the code): 1&lt;&lt;20, or 1048576.
        /// </summary>
        SharedsInbox = 1 << 20,

        /// <summary>
        /// Trash is 1&lt;&lt;27, or 134217728, far above the other bits.
        /// </summary>
        Trash = 1 << 27,

        GlobalTrash = 369098752,

        // Names of the same types used by the repositories of another version (005/011).

        /// <summary> Ordinary folder: no special type bit </summary>
        Folder = Default,

        /// <summary> Public folder (the "publicType" every user may see) </summary>
        PublicPersonal = Public,

        /// <summary> Organisation root ("Общие" / "Common") </summary>
        Root = Common,

        /// <summary> Organisation root owned by the organisation (OwnerId = -CustomerId) </summary>
        PublicOrganization = Common,

        /// <summary> Organisation trash owned by the organisation (OwnerId = -CustomerId) </summary>
        PublicOrganizationTrash = GlobalTrash,

        /// <summary> User's own documents ("Мои документы" / "My documents") </summary>
        Personal = MyDocument,

        /// <summary> User's own documents (MyDocument) </summary>
        MyDocuments = MyDocument,

        /// <summary> Favourites (Favorite) </summary>
        Favorites = Favorite,

        /// <summary> Recently read documents (LastDocuments) </summary>
        Recent = LastDocuments
    }
}
