using System.Collections;
using System.Globalization;
using System.Reflection;
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.Mvc.Filters;
using Storage.Server.Controllers.Common;
using Storage.Server.Dal.Auth;
using Storage.Server.Services.PermissionRoles;
using Storage.Server.Contracts.Models;
using Storage.Server.Contracts.PermissionRoles;

namespace Storage.Server.Controllers.Filters;

/// <summary>
/// ДДТРРЅРµРµ РјР°СЃРєРёСЂРѕРІР°РЅРёРµ С„Р°РєС‚РёС‡РµСЃРєРё РІРѕР·РІСЂР°С‰Р°РµРјС‹С… РІ responseData РїРѕР»РµР№ РЅР° РѕСЃРЅРѕРІР°РЅРёРё РїСЂР°РІ РїРѕР»СЊР·РѕРІР°С‚РµР»СЏ.
/// Р Р°Р±РѕС‚Р°РµС‚ С‚РѕР»СЊРєРѕ С‚Р°Рј, РіРґРµ РјРµС‚РѕРґ puts РјР°СЃРєРё С‡РµСЂРµР· [MaskResponseFields].
/// </summary>
public sealed class MaskedResponseFieldsFilter : IAsyncResultFilter
{
    // РљРѕРјРїР°СЂР°С‚РѕСЂ РґР»СЏ traversal: РіР°СЂР°РЅС‚РёСЂРѕРІР°РЅРЅРѕ РѕРґРЅРѕ Рё С‚Рѕ Р¶Рµ С‚РѕР»СЊРєРѕ РѕРґРёРЅ СЂР°Р·.
    // HashCode РЅРµ РїРµСЂРµРѕРїСЂРµРґРµР»СЏРµРј: РёРЅС‚РµСЂРµСЃСѓРµС‚ РёРЅСЃС‚Р°РЅСЃ'Сѓ РѕР±СЉРµРєС‚Р°, Р° РЅРµ РµРіРѕ РґР°РЅРЅС‹Рµ.
    /// <summary>
    /// Р’С‹С‡РёСЃР»СЏРµС‚ РїСЂР°РІР° РЅР° РїРѕР»Рµ РїРѕ СЂРѕР»СЏРј, РїСЂРёРЅР°РґР»РµР¶РЅРѕСЃС‚Рё РєР°С‚Р°Р»РѕРіР° Рё РґР°РЅРЅС‹Рј С‚РµРєСѓС‰РµРіРѕ РїРѕР»СЊР·РѕРІР°С‚РµР»СЏ.
    /// </summary>
    private sealed class ReferenceEqualityComparer : IEqualityComparer<object>
    {
        /// <summary>РЎСЂР°РІРЅРёРІР°РµС‚ Р·РЅР°С‡РµРЅРёСЏ РїРѕ СЃСЃС‹Р»РєРµ.</summary>
        public bool Equals(object x, object y) => ReferenceEquals(x, y);

        /// <summary>Р’РѕР·РІСЂР°С‰Р°РµС‚ С…СЌС€ РїРѕ СЃСЃС‹Р»РєРµ.</summary>
        public int GetHashCode(object obj) => System.Runtime.CompilerServices.RuntimeHelpers.GetHashCode(obj);

        /// <summary>РЎС‚Р°С‚РёС‡РµСЃРєРёР№ СЌРєР·РµРјРїР»СЏСЂ РєРѕРјРїР°СЂР°С‚РѕСЂР°.</summary>
        public static readonly ReferenceEqualityComparer Instance = new();
    }

    /// <summary>
    /// РўРµРєСѓС‰РёР№ СЃРµСЂРІРёСЃ
    /// </summary>
    private readonly IUserPermissionService _userPermissionService;
    
    private readonly IUserRepository _userRepository;

    /// <summary>
    /// РЎРѕР·РґР°С‘С‚ СЌРєР·РµРјРїР»СЏСЂ С„РёР»СЊС‚СЂР° РјР°СЃРєРёСЂРѕРІР°РЅРёСЏ РѕС‚РІРµС‚Р°.
    /// </summary>
    /// <param name="userRepository">РҐСЂР°РЅРёР»РёС‰Рµ РїРѕР»СЊР·РѕРІР°С‚РµР»РµР№.</param>
    /// <param name="userPermissionService">РЎРµСЂРІРёСЃ РїСЂР°РІ РїРѕР»СЊР·РѕРІР°С‚РµР»РµР№.</param>
    public MaskedResponseFieldsFilter(IUserPermissionService userPermissionService,
        IUserRepository userRepository)
    {
        _userPermissionService = userPermissionService;
        _userRepository = userRepository;
    }
    /// <summary>
    /// РџСЂРѕРІРµСЂСЏРµС‚ РїСЂР°РІР° С‚РµРєСѓС‰РµРіРѕ РїРѕР»СЊР·РѕРІР°С‚РµР»СЏ Рё РѕС‡РёС‰Р°РµС‚ РїРѕР»СЏ РѕС‚РІРµС‚Р°, РµСЃР»Рё РґРѕСЃС‚СѓРїР° РЅРµС‚.
    /// </summary>
    /// <param name="context">РљРѕРЅС‚РµРєСЃС‚ РѕС‚РІРµС‚Р° MVC/API.</param>
    /// <param name="next">Р”РµР»РµРіР°С‚ РїРµСЂРµС…РѕРґР° Рє СЃР»РµРґСѓСЋС‰РµРјСѓ С„РёР»СЊС‚СЂСѓ.</param>
    /// <returns>Р—Р°РґР°С‡Р° Р·Р°РІРµСЂС€РµРЅРёСЏ С„РёР»СЊС‚СЂР°.</returns>
    public async Task OnResultExecutionAsync(ResultExecutingContext context, ResultExecutionDelegate next)
    {
        if (PermissionFilterUserHelper.HasAllowAnonymous(context)
            || PermissionFilterUserHelper.GetAttributes<MaskResponseFieldsAttribute>(context).Count == 0)
        {
            await next().ConfigureAwait(false);
            return;
        }

        if (context.Result is ObjectResult { Value: not null } objResult)
        {
            if (objResult.Value is IEnumerable sequence and not string and not ICollection)
                objResult.Value = MaterializeSequence(sequence);
            var currentUser = CurrentUserHelper.GetActualCurrentUser(context, _userRepository);
            var visited = new HashSet<object>(ReferenceEqualityComparer.Instance);
            var permissionCache = new Dictionary<string, bool>(StringComparer.OrdinalIgnoreCase);
            MaskObject(objResult.Value!, currentUser, visited, permissionCache);
        }

        await next().ConfigureAwait(false);
    }

    /// <summary>
    /// Enumerates a deferred sequence once into a list of the same element type.
    /// </summary>
    private static object MaterializeSequence(IEnumerable sequence)
    {
        var elementType = GetEnumerableElementType(sequence.GetType()) ?? typeof(object);
        var list = (IList)Activator.CreateInstance(typeof(List<>).MakeGenericType(elementType))!;
        foreach (var item in sequence)
            list.Add(item);
        return list;
    }

    /// <summary>
    /// Р РµРєСѓСЂСЃРёРІРЅРѕ РѕС‡РёС‰Р°РµС‚ Р·РЅР°С‡РµРЅРёСЏ СЃРІРѕР№СЃС‚РІ, РЅР° РєРѕС‚РѕСЂС‹С… СѓРєР°Р·Р°РЅС‹ РѕРіСЂР°РЅРёС‡РµРЅРёСЏ РѕС‚Р°РґСЂРµСЃРѕРІР°РЅРЅС‹С… РїРѕР»РµР№ РѕС‚РІРµС‚Р°.
    /// </summary>
    /// <param name="value">РљРѕСЂРЅРµРІРѕР№ РёР»Рё РІР»РѕР¶РµРЅРЅС‹Р№ РѕР±СЉРµРєС‚ РѕС‚РІРµС‚Р°.</param>
    /// <param name="currentUser">РўРµРєСѓС‰РёР№ РїРѕР»СЊР·РѕРІР°С‚РµР»СЊ.</param>
    /// <param name="visited">РЎСЃС‹Р»РєРё РЅР° СѓР¶Рµ РѕР±СЂР°Р±РѕС‚Р°РЅРЅС‹Рµ РѕР±СЉРµРєС‚С‹, С‡С‚РѕР±С‹ РЅРµ Р·Р°С†РёРєР»РёС‚СЊСЃСЏ.</param>
    /// <param name="permissionCache">РљСЌС€ РІС‹С‡РёСЃР»РµРЅРЅС‹С… РїСЂР°РІ РґР»СЏ РїРѕРІС‚РѕСЂСЏСЋС‰РёС…СЃСЏ РҐ-Р°С‚СЂРёР±СѓС‚РѕРІ.</param>
    private void MaskObject(
        object? value,
        User currentUser,
        HashSet<object> visited,
        Dictionary<string, bool> permissionCache)
    {
        // Simple values are skipped before the visited set is touched, so boxed primitives and
        // strings never enter the reference-identity set.
        if (value == null || IsSimpleType(value.GetType())) return;
        // Identity-based tracking processes each object once. This stops infinite recursion on
        // cycles, and an object shared by several parents is masked only once.
        if (!visited.Add(value))
        {
            return;
        }

        // A string is IEnumerable of char, so it is excluded. A collection is walked item by item,
        // and the collection's own public properties are not inspected.
        if (value is IEnumerable enumerable and not string)
        {
            foreach (var item in enumerable)
                MaskObject(item, currentUser, visited, permissionCache);
        }
        else
        {
            var properties = value.GetType().GetProperties(BindingFlags.Public | BindingFlags.Instance);
            foreach (var property in properties)
            {
                // Indexers need arguments and write-only properties cannot be read, so both would
                // make GetValue fail.
                if (property.GetIndexParameters().Length > 0 || !property.CanRead)
                    continue;

                // The value is read before any masking. Once a property is masked, its original
                // value is not walked, because only the else branch recurses.
                var val = property.GetValue(value);
                var attr = property.GetCustomAttribute<MaskResponseFieldAttribute>();

                // A property without the field attribute, or one the user may see, is descended
                // into so that nested objects are masked too.
                if (attr != null && !HasFieldPermission(value, currentUser, attr, permissionCache))
                {
                    TrySetMaskedValue(value, property);
                }
                else
                {
                    MaskObject(val, currentUser, visited, permissionCache);
                }
            }
        }
    }

    /// <summary>
    /// Проверяет, есть ли у пользователя доступ к полю, с учетом атрибутов MaskResponseFields и возможности владельца получить доступ к своему объекту.
    /// </summary>
    private bool HasFieldPermission(
        object owner,
        User currentUser,
        MaskResponseFieldAttribute attribute,
        Dictionary<string, bool> permissionCache)
    {
        // An empty code list after normalisation means nobody qualifies, so the field is always
        // masked.
        var permissionCodes = GetEffectivePermissionCodes(owner, currentUser, attribute);
        if (permissionCodes.Count == 0)
        {
            return false;
        }

        // The key depends only on the mode and the code list, for example RequireAll=true with
        // codes "a","b" gives "True:a|b". Owners that resolve to the same list share one service
        // call. The key is case-insensitive, matching the Distinct below.
        var cacheKey = $"{attribute.RequireAll}:{string.Join("|", permissionCodes)}";
        if (permissionCache.TryGetValue(cacheKey, out var hasPermission))
        {
            return hasPermission;
        }

        // RequireAll asks for every code in one call. Otherwise any single code is enough, and Any
        // stops at the first match.
        hasPermission = attribute.RequireAll
            ? _userPermissionService.HasPermissions(currentUser, permissionCodes)
            : permissionCodes.Any(permissionCode => _userPermissionService.HasPermission(currentUser, permissionCode));

        permissionCache[cacheKey] = hasPermission;
        return hasPermission;
    }

    /// <summary>
    /// Возвращает список кодов прав, необходимых для доступа к полю, с учетом возможности владельца получить доступ к своему объекту.
    /// </summary>
    private static List<string> GetEffectivePermissionCodes(
        object owner,
        User currentUser,
        MaskResponseFieldAttribute attribute)
    {
        // Self codes replace the normal codes only when the object belongs to the current user and
        // at least one self code is declared. Otherwise the normal codes apply.
        var permissionCodes = IsSelfObject(owner, currentUser) && attribute.SelfPermissionCodes.Length != 0
            ? attribute.SelfPermissionCodes
            : attribute.PermissionCodes;

        // Blank entries are dropped, codes are trimmed, and duplicates are removed ignoring case.
        // For example " a","A","" becomes ["a"].
        return permissionCodes
            .Where(x => !string.IsNullOrWhiteSpace(x))
            .Select(x => x.Trim())
            .Distinct(StringComparer.OrdinalIgnoreCase)
            .ToList();
    }

    /// <summary>
    /// Проверяет, является ли объект владельцем текущего пользователя по значению идентификатора.
    /// </summary>
    private static bool IsSelfObject(object owner, User? currentUser)
    {
        if (owner == null || currentUser == null)
        {
            return false;
        }

        // UserId takes priority. Id is consulted only when the type has no public UserId property.
        var idProperty = owner.GetType().GetProperty("UserId") ?? owner.GetType().GetProperty("Id");
        if (idProperty == null || !idProperty.CanRead)
        {
            return false;
        }

        var rawId = idProperty.GetValue(owner);
        // Only integral or numeric-string ids can match. For example an Id of "42" matches a
        // current user with Id 42, while a Guid id never matches.
        return TryReadLongId(rawId, out var ownerId) && ownerId == currentUser.Id;
    }

    /// <summary>
    /// РџС‹С‚Р°РµС‚СЃСЏ РїСЂРµРѕР±СЂР°Р·РѕРІР°С‚СЊ Р·РЅР°С‡РµРЅРёРµ РёРґРµРЅС‚РёС„РёРєР°С‚РѕСЂР° РІ С‡РёСЃР»Рѕ Рё РІРѕР·РІСЂР°С‰Р°РµС‚ СЂРµР·СѓР»СЊС‚Р°С‚ РїСЂРµРѕР±СЂР°Р·РѕРІР°РЅРёСЏ.
    /// </summary>
    private static bool TryReadLongId(object? id, out long value)
    {
        switch (id)
        {
            case long l:
                value = l;
                return true;
            case int i:
                value = i;
                return true;
            case short s:
                value = s;
                return true;
            case byte b:
                value = b;
                return true;
            case string s:
                // Invariant culture keeps parsing independent of the server locale. A string that
                // fails to parse counts as not self.
                return long.TryParse(s, NumberStyles.Integer, CultureInfo.InvariantCulture, out value);
            default:
                value = 0L;
                return false;
        }
    }

    /// <summary>
    /// РЎР±СЂР°СЃС‹РІР°РµС‚ РЅР°Р±Р»СЋРґР°РµРјРѕРµ СЃРІРѕР№СЃС‚РІРѕ РЅР° Р±РµР·РѕРїР°СЃРЅРѕРµ Р·РЅР°С‡РµРЅРёРµ Р±РµР· РёР·РјРµРЅРµРЅРёСЏ СЃС…РµРјС‹ РѕС‚РІРµС‚Р°.
    /// </summary>
    private static void TrySetMaskedValue(object owner, PropertyInfo property)
    {
        // A get-only auto-property is masked through its backing field. A computed property has
        // none, so it keeps its value and is returned unmasked.
        var backingField = property.CanWrite ? null
            : property.DeclaringType?.GetField($"<{property.Name}>k__BackingField", BindingFlags.Instance | BindingFlags.NonPublic);
        if (!property.CanWrite && backingField == null)
        {
            return;
        }
        Action<object?> setValue = backingField == null ? masked => property.SetValue(owner, masked) : masked => backingField.SetValue(owner, masked);

        var propertyType = property.PropertyType;
        // A collection is replaced by an empty instance rather than null, so clients still receive
        // the same shape, for example [] instead of null.
        if (TryCreateEmptyCollection(propertyType, out var emptyCollection))
        {
            setValue(emptyCollection);
            return;
        }

        // A non-nullable value type cannot hold null, so such a property keeps its value.
        if (propertyType.IsValueType && Nullable.GetUnderlyingType(propertyType) == null)
        {
            return;
        }

        setValue(null);
    }

    /// <summary>
    /// РЎРѕР·РґР°РµС‚ РїСѓСЃС‚СѓСЋ РєРѕР»Р»РµРєС†РёСЋ, РµСЃР»Рё СЃРІРѕР№СЃС‚РІРѕ РёРјРµРµС‚ РєРѕР»Р»РµРєС†РёРѕРЅРЅС‹Р№ С‚РёРї.
    /// </summary>
    private static bool TryCreateEmptyCollection(Type propertyType, out object? emptyCollection)
    {
        emptyCollection = null;

        // String implements IEnumerable but must be masked to null, not treated as a collection.
        if (propertyType == typeof(string) || !typeof(IEnumerable).IsAssignableFrom(propertyType))
        {
            return false;
        }

        // An array becomes a zero-length array of the same element type.
        if (propertyType.IsArray)
        {
            var elementType = propertyType.GetElementType();
            if (elementType == null)
            {
                return false;
            }

            emptyCollection = Array.CreateInstance(elementType, 0);
            return true;
        }

        var enumerableElementType = GetEnumerableElementType(propertyType);
        if (enumerableElementType != null)
        {
            // This covers interface-typed properties such as IEnumerable<T>, IList<T> or
            // IReadOnlyCollection<T>, which a List<T> can be assigned to.
            var listType = typeof(List<>).MakeGenericType(enumerableElementType);
            if (propertyType.IsAssignableFrom(listType))
            {
                return TryCreateCollectionInstance(listType, out emptyCollection);
            }
        }

        // Any other collection type is recreated only when it has a public parameterless
        // constructor. Otherwise the caller falls back to null.
        if (propertyType.GetConstructor(Type.EmptyTypes) == null)
        {
            return false;
        }

        return TryCreateCollectionInstance(propertyType, out emptyCollection);
    }

    /// <summary>
    /// РЎРѕР·РґР°РµС‚ СЌРєР·РµРјРїР»СЏСЂ РєРѕР»Р»РµРєС†РёРѕРЅРЅРѕРіРѕ С‚РёРїР°, РїСЂРѕРїСѓСЃРєР°СЏ С‚РёРїС‹ СЃ РЅРµРґРѕСЃС‚СѓРїРЅС‹Рј РєРѕРЅСЃС‚СЂСѓРєС‚РѕСЂРѕРј.
    /// </summary>
    private static bool TryCreateCollectionInstance(Type collectionType, out object? collection)
    {
        // A failing constructor must not break the response, so any exception means no empty
        // collection is produced.
        try
        {
            collection = Activator.CreateInstance(collectionType);
            return collection != null;
        }
        catch
        {
            collection = null;
            return false;
        }
    }

    /// <summary>
    /// РћРїСЂРµРґРµР»СЏРµС‚ СЌР»РµРјРµРЅС‚ РєРѕР»Р»РµРєС†РёРѕРЅРЅРѕРіРѕ С‚РёРїР°, РµСЃР»Рё С‚РёРї СЃРѕРґРµСЂР¶РёС‚ С„РѕСЂРјР°Р»СЊРЅРµР№С€РёР№ IEnumerable-РєРѕРЅС‚СЂР°РєС‚.
    /// </summary>
    private static Type? GetEnumerableElementType(Type propertyType)
    {
        // When the property type is IEnumerable<T> itself, it is not returned by GetInterfaces, so
        // it is checked directly.
        if (propertyType.IsGenericType &&
            propertyType.GetGenericTypeDefinition() == typeof(IEnumerable<>))
        {
            return propertyType.GetGenericArguments()[0];
        }

        // The first generic IEnumerable<> interface wins. For Dictionary<K,V> this gives
        // KeyValuePair<K,V>, and List of that type is not assignable to the dictionary.
        return propertyType.GetInterfaces()
            .Where(x =>
                x.IsGenericType &&
                x.GetGenericTypeDefinition() == typeof(IEnumerable<>))
            .Select(x => x.GetGenericArguments()[0])
            .FirstOrDefault();
    }

    /// <summary>
    /// РџСЂРѕРІРµСЂСЏРµС‚, СЏРІР»СЏРµС‚СЃСЏ Р»Рё С‚РёРї РїСЂРёРјРёС‚РёРІРЅС‹Рј РёР»Рё dto-РїРѕРґРѕР±РЅС‹Рј РѕР±СЉРµРєС‚РѕРј, РєРѕС‚РѕСЂС‹Р№ РЅРµ С‚СЂРµР±СѓРµС‚ СЂРµРєСѓСЂСЃРёРІРЅРѕРіРѕ РѕР±С…РѕРґР°.
    /// </summary>
    private static bool IsSimpleType(Type type)
    {
        // Nullable wrappers are unwrapped, so int? is treated the same as int.
        var t = Nullable.GetUnderlyingType(type) ?? type;
        return t.IsPrimitive || t.IsEnum ||
               t == typeof(string) || t == typeof(decimal) ||
               t == typeof(DateTime) || t == typeof(DateTimeOffset) ||
               t == typeof(Guid) || t == typeof(TimeSpan);
    }
}
