/*
 * Holds display names for the built-in document directory types, one table per supported culture,
 * and picks a table for a caller's culture string. GetDirectoryNames looks the culture up in
 * DirectoryNamesByCulture through the TrySelectByCulture extension and returns the matching table,
 * or the Russian table when that lookup fails.
 */
using System.Diagnostics.CodeAnalysis;
using Storage.Server.Common.Consts;
using Storage.Server.Common.Extensions;
using Storage.Server.Contracts.Files;

namespace Storage.Server.Dal.Files.Consts;

public static class DocumentsConsts
{
    /// <summary>
    /// An unknown or null culture falls back to the Russian names, so callers always get a
    /// dictionary.
    /// </summary>
    public static Dictionary<DirectoryType, string> GetDirectoryNames(string? culture)
    {
        // How the culture string is matched to a key is decided by TrySelectByCulture. On success,
        // dirNames is one of the three static tables itself, not a copy.
        if (!DirectoryNamesByCulture.TrySelectByCulture(culture, out var dirNames))
        {
            return RuDirectoryNames;
        }

        return dirNames;
    }
    
    /// <summary>
    /// The dictionaries are public and mutable, so any change made to them affects every caller.
    /// </summary>
    public static readonly Dictionary<DirectoryType, string> RuDirectoryNames = new()
    {
        {DirectoryType.MyDocument, "Мои документы"},
        {DirectoryType.Available, "Доступно для меня"},
        {DirectoryType.SharedAccess, "Совместный доступ"},
        {DirectoryType.Favorite, "Избранное"},
        {DirectoryType.Common, "Общие"},
        {DirectoryType.Trash, "Корзина"},
        {DirectoryType.Recent, "Последние документы"},
        {DirectoryType.FileDepot, "Хранилище"},
        {DirectoryType.Dialogs, "WELMEVIO-Диалоги"},
        {DirectoryType.Rooms, "Комнаты"},
        {DirectoryType.CommonTrash, "Глобальная корзина"},
    };

    /// <summary>
    /// Each table lists the same eleven DirectoryType keys. A key left out of one table would make
    /// an indexer lookup throw KeyNotFoundException for that culture only.
    /// </summary>
    public static readonly Dictionary<DirectoryType, string> EnDirectoryNames = new()
    {
        {DirectoryType.MyDocument, "My documents"},
        {DirectoryType.Available, "Available to me"},
        {DirectoryType.SharedAccess, "Shared-access"},
        {DirectoryType.Favorite, "Favorites"},
        {DirectoryType.Common, "Common"},
        {DirectoryType.Trash, "Recycle bin"},
        {DirectoryType.Recent, "Recent"},
        {DirectoryType.FileDepot, "File depot"},
        {DirectoryType.Dialogs, "TORTELIO Dialogs"},
        {DirectoryType.Rooms, "Rooms"},
        {DirectoryType.CommonTrash, "Global recycle bin"},
    };
    
    /// <summary>
    /// All three tables must stay declared above DirectoryNamesByCulture, because static field
    /// initializers run in textual order and a map built first would hold null entries.
    /// </summary>
    public static readonly Dictionary<DirectoryType, string> ThDirectoryNames = new()
    {
        {DirectoryType.MyDocument, "เอกสารของฉัน"},
        {DirectoryType.Available, "แชร์กับฉัน"},
        {DirectoryType.SharedAccess, "การเข้าถึงร่วมกัน"},
        {DirectoryType.Favorite, "รายการโปรด"},
        {DirectoryType.Common, "ส่วนกลาง"},
        {DirectoryType.Trash, "ถังขยะ"},
        {DirectoryType.Recent, "ล่าสุด"},
        {DirectoryType.FileDepot, "คลังไฟล์"},
        {DirectoryType.Dialogs, "TORTELIO Dialogs"},
        {DirectoryType.Rooms, "ห้อง"},
        {DirectoryType.CommonTrash, "ถังขยะส่วนกลาง"}
    };

    /// <summary>
    /// Maps culture keys to name tables. A new language needs an entry here to be selectable.
    /// </summary>
    public static readonly IReadOnlyDictionary<string, Dictionary<DirectoryType, string>> DirectoryNamesByCulture =
        new Dictionary<string, Dictionary<DirectoryType, string>>
        {
            [CultureConst.Ru] = RuDirectoryNames,
            [CultureConst.En] = EnDirectoryNames,
            [CultureConst.Th] = ThDirectoryNames,
        };
}
