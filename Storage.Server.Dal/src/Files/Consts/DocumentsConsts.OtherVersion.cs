/*
 * Holds two lookup tables that give each listed DirectoryType a display name, one table in Russian
 * and one in English. Both list the same ten keys, so a type found in one table is also found in
 * the other.
 */
using Storage.Server.Contracts.Files;

namespace Storage.Server.Dal.Files.Consts;

public static class DocumentsConsts
{
    /// <summary>
    /// Reading a DirectoryType that is not listed here through the indexer throws
    /// KeyNotFoundException, so use TryGetValue for any other type.
    /// </summary>
    public static readonly Dictionary<DirectoryType, string> RuDirectoryNames = new()
    {
        { DirectoryType.MyDocuments, "Мои документы" },
        { DirectoryType.AvailableForMe, "Доступно для меня" },
        { DirectoryType.Shared, "Совместный доступ" },
        { DirectoryType.Favorites, "Избранное" },
        { DirectoryType.Root, "Общие" },
        { DirectoryType.Recycle, "Корзина" },
        { DirectoryType.Recent, "Последние документы" },
        { DirectoryType.Repository, "Хранилище" },
        { DirectoryType.Room, "Комнаты" },
        { DirectoryType.GlobalRecycleBin, "Глобальная корзина" }
    };

    /// <summary>
    /// English counterpart of RuDirectoryNames; for example, Root is shown as "Common" rather than
    /// under its type name.
    /// </summary>
    public static readonly Dictionary<DirectoryType, string> EnDirectoryNames = new()
    {
        { DirectoryType.MyDocuments, "My documents" },
        { DirectoryType.AvailableForMe, "Available to me" },
        { DirectoryType.Shared, "Shared-access" },
        { DirectoryType.Favorites, "Favorites" },
        { DirectoryType.Root, "Common" },
        { DirectoryType.Recycle, "Recycle bin" },
        { DirectoryType.Recent, "Recent" },
        { DirectoryType.Repository, "File depot" },
        { DirectoryType.Room, "Rooms" },
        { DirectoryType.GlobalRecycleBin, "Global recycle bin" }
    };
}
