/*
 * Static extension helpers: entity hashes over a fixed "id_type_key" string, display names built
 * from contact name parts, Unix timestamps, device types mapped to and from strings, natural-order
 * sorting, and small collection checks. The name builders use the IList overload of FastAny for
 * their emptiness test. Remove relies on the Func-based IndexOf. The two alpha-numeric sorts share
 * GetMax and ReplaceName, so the digit width is computed once per call and then applied to every
 * sort key.
 */
using System.Collections;
using System.Text.RegularExpressions;
using Storage.Server.Common;
using Storage.Server.Common.Extensions;
using Storage.Server.Contracts.Models;

namespace Storage.Server.Contracts.Helpers;

public static class DiffEntitiesExtensions
{
    /// <summary>
    /// Epoch base with unspecified Kind; DateTime subtraction ignores Kind, so ToUnixTimestamp
    /// counts seconds from this value whatever Kind the input carries.
    /// </summary>
    private static readonly DateTime UnixStartTime = new DateTime(1970, 1, 1);

    /// <summary>
    /// Pads every run of digits in the selected string with leading zeros to width max, e.g.
    /// "file2" with max 2 becomes "file02", so numeric parts line up by length before the strings
    /// are compared.
    /// </summary>
    private static string ReplaceName<T>(Func<T, string> selector, T i, int max)
    {
        var hashingRgx = new Regex(@"\d+");
        return hashingRgx.Replace(selector(i), x => x.Value.PadLeft(max, '0'));
    }

    /// <summary>
    /// Returns the length of the longest digit run in any item's string, e.g. "file2" and "v10b15"
    /// give 2; when no item contains a digit, Max over the empty nullable sequence yields null and
    /// the result is 0.
    /// </summary>
    private static int GetMax<T>(Func<T, string> selector, T[] enumerable)
    {
        var hashingRgx = new Regex(@"\d+");
        return enumerable.SelectMany(i => hashingRgx.Matches(selector(i)).Cast<Match>().Select(m => (int?)m.Value.Length))
            .Max().GetValueOrDefault();
    }

    /// <summary>
    /// Получить хэш объекта
    /// </summary>
    /// <param name="entityId">Id объекта</param>
    /// <param name="entityTypes">Тип объекта</param>
    /// <param name="key">Ключ, например Login пользователя, сантинель Executionlog</param>
    /// <returns>Строка - хэш md5</returns>
    public static string GetEntityHash(this long entityId, EntityTypes entityTypes, string key)
    {
        // The hash covers the exact text "{entityId}_{enum name}_{key}", e.g. 42 with key "abc"
        // hashes "42_<type name>_abc", so any change to this format changes every hash produced;
        // enum interpolation gives the member name, or the number for an undefined value.
        return StringHelper.GetMd5($"{entityId}_{entityTypes}_{key}");
    }
    
    /// <summary>
    /// Получить хэш объекта
    /// </summary>
    /// <param name="entityId">Id объекта</param>
    /// <param name="entityTypes">Тип объекта</param>
    /// <param name="key">Ключ, например Login пользователя, сантинель Executionlog</param>
    /// <returns>Строка - хэш sha1</returns>
    public static string GetEntityHashSha1(this long entityId, EntityTypes entityTypes, string key)
    {
        // Builds the same input string as GetEntityHash but hashes it with SHA-1, so both methods
        // identify an entity by the same three parts.
        return StringHelper.GetSha1Hash($"{entityId}_{entityTypes}_{key}");
    }

    /// <summary>
    /// Joins the non-empty Surname, FirstName and MiddleName with single spaces, e.g. "Doe", "",
    /// "Ann" gives "Doe Ann"; when all three are empty the Login is returned, and a null contact
    /// yields null instead of throwing.
    /// </summary>
    public static string GetFullName(this Entities.Contact? item)
    {
        if (item == null)
            return null;
        var fieldList = new List<string>();
        if (!string.IsNullOrEmpty(item.Surname))
            fieldList.Add(item.Surname);
        if (!string.IsNullOrEmpty(item.FirstName))
            fieldList.Add(item.FirstName);
        if (!string.IsNullOrEmpty(item.MiddleName))
            fieldList.Add(item.MiddleName);
        // The IList cast pins the call to the IList overload of FastAny, which is a plain Count
        // check.
        if (((IList)fieldList).FastAny())
            return string.Join(" ", fieldList);
        return item.Login;
    }

    /// <summary>
    /// Like GetFullName but uses only Surname and FirstName and throws on a null contact; falls
    /// back to Login when both are empty.
    /// </summary>
    public static string GetName(this Entities.Contact item)
    {
        ArgumentNullException.ThrowIfNull(item, nameof(item));

        var fieldList = new List<string>();
        if (!string.IsNullOrEmpty(item.Surname))
            fieldList.Add(item.Surname);

        if (!string.IsNullOrEmpty(item.FirstName))
            fieldList.Add(item.FirstName);
        if (((IList)fieldList).FastAny())
            return string.Join(" ", fieldList);
        return item.Login;
    }

    /// <summary>
    /// Joins the parts the same way as the contact overload, but throws on null and returns an
    /// empty string rather than a login when no name part is set.
    /// </summary>
    public static string GetFullName(this Chat.V2.Contacts.ContactDetails item)
    {
        ArgumentNullException.ThrowIfNull(item, nameof(item));

        var fieldList = new List<string>();
        if (!string.IsNullOrEmpty(item.Surname))
            fieldList.Add(item.Surname);
        if (!string.IsNullOrEmpty(item.FirstName))
            fieldList.Add(item.FirstName);
        if (!string.IsNullOrEmpty(item.MiddleName))
            fieldList.Add(item.MiddleName);
        if (((IList)fieldList).FastAny())
            return string.Join(" ", fieldList);
        return string.Empty;
    }

    /// <summary>
    /// Surname followed by the initials of FirstName and MiddleName, e.g. "Doe", "Jane", "Ann"
    /// gives "Doe J. A."; a missing part is skipped, and Login is the fallback when all are empty.
    /// </summary>
    public static string GetShortName(this Entities.Contact item)
    {
        ArgumentNullException.ThrowIfNull(item, nameof(item));

        var fieldList = new List<string>();
        if (!string.IsNullOrEmpty(item.Surname))
            fieldList.Add(item.Surname);
        if (!string.IsNullOrEmpty(item.FirstName))
            fieldList.Add($"{item.FirstName[0]}.");
        if (!string.IsNullOrEmpty(item.MiddleName))
            fieldList.Add($"{item.MiddleName[0]}.");
        if (((IList)fieldList).FastAny())
            return string.Join(" ", fieldList);
        return item.Login;
    }

    /// <summary>
    /// Same short form for contact details, falling back to Email instead of a login.
    /// </summary>
    public static string GetShortName(this Chat.V2.Contacts.ContactDetails item)
    {
        ArgumentNullException.ThrowIfNull(item, nameof(item));

        var fieldList = new List<string>();
        if (!string.IsNullOrEmpty(item.Surname))
            fieldList.Add(item.Surname);
        if (!string.IsNullOrEmpty(item.FirstName))
            fieldList.Add($"{item.FirstName[0]}.");
        if (!string.IsNullOrEmpty(item.MiddleName))
            fieldList.Add($"{item.MiddleName[0]}.");
        if (((IList)fieldList).FastAny())
            return string.Join(" ", fieldList);
        return item.Email;
    }

    /// <summary>
    /// Convert DateTime to unix timestamp
    /// </summary>
    public static int ToUnixTimestamp(this DateTime dt)
    {
        // The cast to int drops the fractional seconds, e.g. 1970-01-01 00:01:40.9 gives 100.
        return (int)dt.Subtract(UnixStartTime).TotalSeconds;
    }

    /// <summary>
    /// Get device type string
    /// </summary>
    public static string GetAppTypeName(this long application)
    {
        // Any value other than Iphone, Ipad or Android, including undefined numbers, keeps the
        // default "Web".
        var value = "Web";
        switch ((DeviceType)application)
        {
            case DeviceType.Iphone:
                value = "Chat iPhone";
                break;
            case DeviceType.Ipad:
                value = "Chat iPad";
                break;
            case DeviceType.Android:
                value = "Chat Android";
                break;
        }

        return value;
    }

    /// <summary>
    /// Get DeviceType by string
    /// </summary>
    public static DeviceType GetAppType(this string application)
    {
        var value = DeviceType.Web;
        // A null string becomes empty and so maps to Web; matching is against lower-case labels,
        // and each platform accepts a short name and a longer app name, with Ipad reachable only
        // by its long name.
        switch (application?.ToLowerInvariantLocal() ?? string.Empty)
        {
            case "android":
            case "psmmchat android":
                value = DeviceType.Android;
                break;
            case "ios":
            case "psmmchat iphone":
                value = DeviceType.Iphone;
                break;
            case "psmmchat ipad":
                value = DeviceType.Ipad;
                break;
        }

        return value;
    }


    /// <summary>
    /// Сортировка списка с учетом чисел внутри строк.
    /// Внимательно, данная сортировка только для последующего отображения на UI, так как 15 заменяется на 0000015
    /// </summary>
    public static IOrderedEnumerable<T> OrderByAlphaNumeric<T>(this IEnumerable<T> source, Func<T, string> selector)
    {
        // The source is materialized once so the selector runs over the same items for the width
        // pass and for the sort keys; a null source throws from ToArray.
        var enumerable = source as T[] ?? source.ToArray();
        int max = GetMax(selector, enumerable);

        // Orders by padded keys, e.g. "item10" and "item9" become "item10" and "item09", so item9
        // comes first; the items themselves are returned unchanged.
        return enumerable.OrderBy(i => ReplaceName(selector, i, max));
    }


    /// <summary>
    /// Сортировка списка с учетом чисел внутри строк.
    /// Внимательно, данная сортировка только для последующего отображения на UI, так как 15 заменяется на 0000015
    /// </summary>
    public static IOrderedEnumerable<T> OrderByDescendingAlphaNumeric<T>(this IEnumerable<T> source,
        Func<T, string> selector)
    {
        // Uses the same padding as OrderByAlphaNumeric in reverse order; the padded key exists
        // only inside the sort.
        var enumerable = source as T[] ?? source.ToArray();
        int max = GetMax(selector, enumerable);

        return enumerable.OrderByDescending(i => ReplaceName(selector, i, max));
    }
    
    /// <summary>
    /// Химичит с быстрой скоростью принятия решения. IList
    /// </summary>
    /// <param name="items">список данных</param>
    /// <returns>is empty</returns>
    public static bool FastAny(this IList items)
    {
        // True only when items is non-null and has at least one element; a null list gives false
        // rather than throwing.
        return items is { Count: > 0 };
    }


    /// <summary>
    /// Linear scan that returns the index of the first matching item, or -1 when none matches or
    /// when source or predicate is null.
    /// </summary>
    public static int IndexOf<T>(this List<T> source, Func<T, bool> predicate)
    {
        if (source == null || predicate == null) return -1;
        var count = source.Count;

        for (var i = 0; i < count; i++)
        {
            if (predicate(source[i])) return i;
        }

        return -1;
    }


    /// <summary>
    /// Удаляет первый элемент с совпадением 
    /// </summary>
    /// <returns>был ли удален какой либо элемент</returns>
    public static bool Remove<T>(this List<T> source, Func<T, bool> predicate)
    {
        ArgumentNullException.ThrowIfNull(source, nameof(source));

        // A null predicate makes IndexOf return -1, so the method returns false rather than
        // throwing; only the first match is removed.
        var index = source.IndexOf(predicate);
        if (index <= -1)
            return false;

        source.RemoveAt(index);
        return true;
    }


    /// <summary>
    /// Химичит с быстрой скоростью принятия решения. Hz что быстрее
    /// </summary>
    /// <param name="source">список данных</param>
    /// <param name="predicate">Искомые элементы</param>
    /// <returns>is empty</returns>
    public static bool FastAny<TSource>(this IEnumerable<TSource> source, Func<TSource, bool> predicate = null)
    {
        if (source == null)
        {
            return false;
        }

        // Count() walks a sequence that is not a collection, and the loop below walks it again, so
        // the source must be re-enumerable; with no predicate, any non-empty source gives true.
        if (source.Count() > 0)
        {
            if (predicate == null)
                return true;

            foreach (var i in source)
            {
                if (predicate(i))
                    return true;
            }
        }

        return false;
    }

    /// <summary>
    /// Химичит с быстрой скоростью принятия решения. ICollection
    /// </summary>
    /// <param name="items">список данных</param>
    /// <returns>is empty</returns>
    public static bool FastAny(this ICollection items)
    {
        return items is { Count: > 0 };
    }

    /// <summary>
    /// Compares as sets after an equal-count check, so order is ignored and duplicates are weighed
    /// only through the count, e.g. {1,1,2} and {1,2,2} compare equal.
    /// </summary>
    public static bool FastIsEqual<T>(this IEnumerable<T> first, IEnumerable<T> second)
    {
        // Two null references are the same reference, so two nulls compare equal here, while a
        // single null gives false.
        if (ReferenceEquals(first, second))
            return true;

        if (first == null || second == null)
            return false;

        if (first.Count() != second.Count())
            return false;

        var set = first.ToHashSet();
        return set.SetEquals(second);
    }
}
