using Storage.Server.Common;
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;
using Storage.Server.Contracts;
using Storage.Server.Contracts.Chat.Entities;
using Storage.Server.Contracts.Entities;
using Storage.Server.Contracts.Models;

namespace Storage.Server.Contracts.Helpers
{
    public static class Extensions
    {


        /// <summary>
        /// The hashed text joins the id, the enum written by member name and the key with
        /// underscores; a null key adds nothing. Renaming an enum member or changing this format
        /// changes every hash built this way.
        /// </summary>
        public static string GetEntityHash(this long entityId, EntityTypes entityTypes, string key)
        {
            return global::Storage.Server.Common.StringHelper.GetMd5($"{entityId}_{entityTypes}_{key}");
        }

        /// <summary>
        /// Метод формирует полное имя пользователя
        /// Логика следующая
        /// Если указаны Фамилия, Имя, Отчество - они объединяются и возвращаются
        /// Если указаны только Имя и Отчество, они объединяются и возвращаются
        /// Если указано только Имя - оно и возвращается
        /// Если ничего не указано то возвращается Логин пользователя
        /// Все пользователи обязаны иметь Логин (Email)
        /// </summary>
        /// <param name="item">Информация о Котнакте</param>
        /// <returns>Полное имя</returns>
        public static string GetFullName(this Contact item)
        {
            // Only null or empty parts are skipped; a whitespace-only part is kept and joined.
            // Example: Surname "S" and FirstName "F" with no middle name give "S F".
            List<string> nameParts = new();

            if (!string.IsNullOrEmpty(item.Surname))
                nameParts.Add(item.Surname);

            if (!string.IsNullOrEmpty(item.FirstName))
                nameParts.Add(item.FirstName);

            if (!string.IsNullOrEmpty(item.MiddleName))
                nameParts.Add(item.MiddleName);

            // Login is used only when all three parts are empty.
            return nameParts.FastAny()
                        ? string.Join(" ", nameParts)
                        : item.Login;
        }

        /// <summary>
        /// Метод формирует полное имя пользователя
        /// Логика следующая
        /// Если указаны Фамилия, Имя - они объединяются и возвращаются
        /// Если указано только Имя - оно и возвращается
        /// Если ничего не указано то возвращается Логин пользователя
        /// Все пользователи обязаны иметь Логин (Email)
        /// </summary>
        /// <param name="item">Информация о Котнакте</param>
        /// <returns>Полное имя</returns>
        public static string GetName(this Contact item)
        {
            // Same as GetFullName but without the middle name, so Surname "S" and FirstName "F"
            // give "S F" even when a middle name is set.
            List<string> nameParts = new();

            if (!string.IsNullOrEmpty(item.Surname))
                nameParts.Add(item.Surname);

            if (!string.IsNullOrEmpty(item.FirstName))
                nameParts.Add(item.FirstName);

            return nameParts.FastAny()
                        ? string.Join(" ", nameParts)
                        : item.Login;
        }

        /// <summary>
        /// Метод формирует полное имя пользователя
        /// Логика следующая
        /// Если указаны Фамилия, Имя, Отчество - они объединяются и возвращаются
        /// Если указаны только Имя и Отчество, они объединяются и возвращаются
        /// Если указано только Имя - оно и возвращается
        /// Если ничего не указано то возвращается пустая строка
        /// </summary>
        /// <param name="item">Информация о Котнакте</param>
        /// <returns>Полное имя</returns>
        public static string GetFullName(this Chat.V2.Contacts.ContactDetails item)
        {
            List<string> nameParts = new();

            if (!string.IsNullOrEmpty(item.Surname))
                nameParts.Add(item.Surname);

            if (!string.IsNullOrEmpty(item.FirstName))
                nameParts.Add(item.FirstName);

            if (!string.IsNullOrEmpty(item.MiddleName))
                nameParts.Add(item.MiddleName);

            // Unlike the Contact overload, this one has no login fallback and returns an empty
            // string when all parts are empty.
            return nameParts.FastAny()
                        ? string.Join(" ", nameParts)
                        : string.Empty;
        }

        /// <summary>
        /// Метод формирует сокращенное имя для пользователя
        /// Логика следующая
        /// Если указаны Фамилия, Имя, Отчество - они объединяются и возвращаются
        /// Если указаны только Имя и Отчество, они объединяются и возвращаются
        /// Если указано только Имя - оно и возвращается
        /// Если ничего не указано то возвращается Логин пользователя
        /// Все пользователи обязаны иметь Логин (Email)
        /// </summary>
        /// <param name="item">Информация о Контакте</param>
        /// <returns>Полное имя</returns>
        public static string GetShortName(this Contact item)
        {
            // The surname is kept whole; first and middle names shrink to their first character
            // and a dot. Example: "Smith", "John", "Paul" gives "Smith J. P.".
            List<string> nameParts = new();

            if (!string.IsNullOrEmpty(item.Surname))
                nameParts.Add(item.Surname);

            // IsNullOrEmpty guarantees that index 0 exists. A whitespace-only name yields a space
            // followed by a dot.
            if (!string.IsNullOrEmpty(item.FirstName))
                nameParts.Add($"{item.FirstName[0]}.");

            if (!string.IsNullOrEmpty(item.MiddleName))
                nameParts.Add($"{item.MiddleName[0]}.");

            return nameParts.FastAny()
                        ? string.Join(" ", nameParts)
                        : item.Login;
        }

        /// <summary>
        /// Метод формирует сокращенное имя для пользователя
        /// Логика следующая
        /// Если указаны Фамилия, Имя, Отчество - они объединяются и возвращаются
        /// Если указаны только Имя и Отчество, они объединяются и возвращаются
        /// Если указано только Имя - оно и возвращается
        /// Если ничего не указано то возвращается Email пользователя
        /// </summary>
        /// <param name="item">Информация о Контакте</param>
        /// <returns>Полное имя</returns>
        public static string GetShortName(this Chat.V2.Contacts.ContactDetails item)
        {
            List<string> nameParts = new();

            if (!string.IsNullOrEmpty(item.Surname))
                nameParts.Add(item.Surname);

            if (!string.IsNullOrEmpty(item.FirstName))
                nameParts.Add($"{item.FirstName[0]}.");

            if (!string.IsNullOrEmpty(item.MiddleName))
                nameParts.Add($"{item.MiddleName[0]}.");

            // This overload falls back to Email, not to Login as the Contact overload does.
            return nameParts.FastAny()
                        ? string.Join(" ", nameParts)
                        : item.Email;
        }

        /// <summary>
        /// Kind is Unspecified and Subtract ignores Kind, so the input is measured as if it were
        /// UTC; a local time shifts the result by its offset.
        /// </summary>
        private static readonly DateTime UnixStartTime = new DateTime(1970, 1, 1);

        /// <summary>
        /// Fractional seconds truncate toward zero, so the epoch plus 90.9 s gives 90. Earlier
        /// times give negative values, and spans beyond int range do not fit the result.
        /// </summary>
        public static int ToUnixTimestamp(this DateTime dt)
            => (int)dt.Subtract(UnixStartTime).TotalSeconds;

        /// <summary>
        /// Укладывает комнату в структуру данных
        /// </summary>
        /// <param name="room">Данные о комнате</param>
        /// <param name="userId">идентификатор пользователя</param>
        public static void FileRoom(this ChatRoomInfo room, long userId)
        {
            // Mutates the room in place. Without the EnableLink flag the invite link is cleared,
            // so it is not passed on.
            if (!room.ChatSetting.HasFlag(Contracts.Chat.V2.ChatSettings.EnableLink))
                room.InviteLink = null;

            room.IsEnableLink = room.ChatSetting.HasFlag(Contracts.Chat.V2.ChatSettings.EnableLink);

            // Any one of three grants invite rights: the room-wide flag, being the owner, or being
            // an admin member.
            room.IsCanInvite = room.ChatSetting.HasFlag(Contracts.Chat.V2.ChatSettings.AllowInviteAllMembers)
                               || room.OwnerId.Equals(userId)
                               || room.Members.FastAny(x => x.IsAdmin && x.UserId.Equals(userId));

            // Only a null or empty title is replaced, using at most the first five member names in
            // member order.
            if (string.IsNullOrEmpty(room.Title) && room.Members.FastAny())
                room.Title = string.Join(", ", room.Members.Take(5).Select(x => x.Name));
        }

        /// <summary>
        /// Расшифровывает тип девайса
        /// </summary>
        public static string GetAppTypeName(this int application) => GetAppTypeName((long)application);
        /// <summary>
        /// Any value not matched below, including undefined enum values, yields "Web". The int
        /// overload widens to long and gives the same result.
        /// </summary>
        public static string GetAppTypeName(this long application)
        {
            var appType = "Web";

            switch ((DeviceType)application)
            {
                case DeviceType.Iphone:
                    appType = "JALBENIAChat iPhone";
                    break;
                case DeviceType.Ipad:
                    appType = "JALBENIAChat iPad";
                    break;
                case DeviceType.Android:
                    appType = "JALBENIAChat Android";
                    break;
                case DeviceType.Web:
                default:
                    break;
            }
            return appType;
        }

        public static DeviceType GetAppType(this string application)
        {
            var appType = DeviceType.Web;

            // Matching ignores case through culture-sensitive ToLower; null, empty and unknown
            // names all map to Web.
            var app = (application?.ToLower() ?? String.Empty);

            switch (app)
            {
                case "android":
                case "psmmchat android":
                    appType = DeviceType.Android;
                    break;

                case "ios":
                case "psmmchat iphone":
                    appType = DeviceType.Iphone;
                    break;

                case "psmmchat ipad":
                    appType = DeviceType.Ipad;
                    break;
            }

            return appType;
        }

        /// <summary>
        /// The source is materialized once, so the longest digit run and the sort keys come from
        /// the same items. Every digit run is zero-padded to that length, which makes string order
        /// follow number order. Example: "a2" and "a10" give max 2 and keys "a02" and "a10", so
        /// "a2" sorts first.
        /// </summary>
        public static IOrderedEnumerable<T> OrderByAlphaNumeric<T>(this IEnumerable<T> source, Func<T, string> selector)
        {
            T[] arr = source as T[] ?? source.ToArray();
            int max = GetMax(selector, arr);
            // Keys compare with the default string comparer. "7" and "07" pad to the same key and,
            // since OrderBy is stable, keep their input order.
            return arr.OrderBy(i => ReplaceName(selector, i, max));
        }

        public static IOrderedEnumerable<T> OrderByDescendingAlphaNumeric<T>(this IEnumerable<T> source, Func<T, string> selector)
        {
            T[] arr = source as T[] ?? source.ToArray();
            int max = GetMax(selector, arr);
            return arr.OrderByDescending(i => ReplaceName(selector, i, max));
        }

        /// <summary>
        /// selector must not return null, because Regex.Replace throws ArgumentNullException on
        /// null input.
        /// </summary>
        private static string ReplaceName<T>(Func<T, string> selector, T item, int max)
            => Regex.Replace(selector(item), @"\d+", m => m.Value.PadLeft(max, '0'));

        /// <summary>
        /// Max over nullable ints skips nulls, so an empty source or text without digits gives 0.
        /// </summary>
        private static int GetMax<T>(Func<T, string> selector, T[] items)
            => items.SelectMany(i => Regex.Matches(selector(i), @"\d+").Cast<Match>().Select(m => (int?)m.Value.Length)).Max() ?? 0;

        /// <summary>
        /// Быстрая проверка коллекции на содержимое. так как Count в некоторых типах данных еще не вычислен - нужно вот так.
        /// </summary>
        /// <param name="items">коллекция для проверки</param>
        public static bool FastAny(this IList items)
        {
            if (items == null)
                return false;

            return items.Count > 0;
        }

        /// <summary>
        /// Returns the index of the first match, or -1 when nothing matches or either argument is
        /// null.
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
        /// Removes only the first match; a null list or predicate returns false instead of
        /// throwing.
        /// </summary>
        public static bool Remove<T>(this List<T> source, Func<T, bool> predicate)
        {
            var index = source.IndexOf(predicate);
            if (index > -1)
            {
                source.RemoveAt(index);
                return true;
            }

            return false;
        }

        /// <summary>
        /// With no predicate this is a non-empty check. Count() walks any sequence that is not a
        /// collection, so such a source is enumerated once to count and again for the predicate.
        /// </summary>
        public static bool FastAny<TSource>(this IEnumerable<TSource> source, Func<TSource, bool> predicate = null)
        {
            if (source != null && source.Count() > 0)
            {
                if (predicate == null)
                {
                    return true;
                }

                foreach (var entity in source)
                {
                    if (predicate(entity))
                    {
                        return true;
                    }
                }
            }
            return false;
        }

        /// <summary>
        /// Быстрая проверка коллекции на содержимое. так как Count в некоторых типах данных еще не вычислен - нужно вот так.
        /// </summary>
        /// <param name="items">коллекция для проверки</param>
        public static bool FastAny(this ICollection items)
        {
            if (items == null)
                return false;

            return items.Count > 0;
        }
    }
}
