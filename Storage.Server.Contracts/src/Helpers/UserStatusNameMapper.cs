using Storage.Server.Common.Extensions;
using Storage.Server.Common.Consts;

namespace Storage.Server.Contracts.Helpers;

/// <summary>
/// Маппер статусов пользователей на строковые описания по культурам.
/// </summary>
public static class UserStatusNameMapper
{
    /// <summary>Локализованные названия статусов по коду культуры и идентификатору статуса.</summary>
    private static readonly IReadOnlyDictionary<string, Dictionary<long, string>> Names =
        new Dictionary<string, Dictionary<long, string>>
        {
            [CultureConst.Ru] = new()
            {
                [1] = "Активный",
                [2] = "Приглашенный",
                [0] = "Выключенный",
                [-1] = "Удаленный",
                [-2] = "Забаненный"
            },

            [CultureConst.En] = new()
            {
                [1] = "Active",
                [2] = "Invited",
                [0] = "Disabled",
                [-1] = "Deleted",
                [-2] = "Banned"
            },

            [CultureConst.Th] = new()
            {
                [1] = "ใช้งานอยู่",
                [2] = "ได้รับเชิญ",
                [0] = "ปิดใช้งาน",
                [-1] = "ถูกลบ",
                [-2] = "ถูกแบน"
            }
        };

    /// <summary>
    /// Возвращает текст статуса по коду культуры.
    /// Если статус не найден, возвращается пустая строка.
    /// </summary>
    public static string MapToName(this long status, string culture = default)
    {
        // An unknown culture or status yields an empty string rather than null; the way the
        // culture is resolved depends on TrySelectByCulture.
        if (!Names.TrySelectByCulture(culture, out var value) ||
            !value.TryGetValue(status, out var name))
            return string.Empty;
        return name;
    }
}
