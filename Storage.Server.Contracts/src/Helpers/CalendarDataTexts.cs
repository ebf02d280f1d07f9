/*
 * Holds fixed Russian, English and Thai strings for each text. Texts builds each set as a
 * dictionary keyed by CultureConst codes, and one entry is picked by culture through
 * TrySelectByCulture.
 */
using Storage.Server.Common.Consts;
using Storage.Server.Common.Extensions;

namespace Storage.Server.Contracts.Helpers;

public static class CalendarDataTexts
{
    /// <summary>
    /// Keyed by the exact Russian source name with the default case-sensitive comparer, so only
    /// these four spellings are localized.
    /// </summary>
    private static readonly Dictionary<string, Dictionary<string, string>> CategoryNames = new()
    {
        ["Синяя категория"]   = Texts("Синяя категория",   "Blue category",   "หมวดหมู่สีน้ำเงิน"),
        ["Зеленая категория"] = Texts("Зеленая категория", "Green category",  "หมวดหมู่สีเขียว"),
        ["Красная категория"] = Texts("Красная категория", "Red category",    "หมวดหมู่สีแดง"),
        ["Желтая категория"]  = Texts("Желтая категория",  "Yellow category", "หมวดหมู่สีเหลือง"),
    };

    private static readonly Dictionary<string, string> NoSubjectTexts = Texts("Без темы", "No subject", "ไม่มีหัวเรื่อง");

    private static readonly Dictionary<string, string> BusyTexts = Texts("Занято", "Busy", "ไม่ว่าง");

    /// <summary>
    /// Calendar categories are stored with Russian source names; localize the fixed workspace categories only.
    /// </summary>
    public static string LocalizeCategoryName(string? name, string? culture)
    {
        // A null name, a name not in the table, or a culture with no match returns name unchanged.
        if (name is not null &&
            CategoryNames.TryGetValue(name, out var texts) &&
            texts.TrySelectByCulture(culture, out var localized))
        {
            return localized;
        }

        return name;
    }

    public static string NoSubject(string? culture) => Select(NoSubjectTexts, culture);

    public static string Busy(string? culture) => Select(BusyTexts, culture);

    /// <summary>
    /// Falls back to the CultureConst.Default entry, so Default must be one of the three codes
    /// Texts writes; otherwise the indexer throws KeyNotFoundException.
    /// </summary>
    private static string Select(Dictionary<string, string> texts, string? culture)
    {
        return texts.TrySelectByCulture(culture, out var text)
            ? text
            : texts[CultureConst.Default];
    }

    private static Dictionary<string, string> Texts(string ru, string en, string th)
    {
        return new Dictionary<string, string>
        {
            [CultureConst.Ru] = ru,
            [CultureConst.En] = en,
            [CultureConst.Th] = th,
        };
    }
}
