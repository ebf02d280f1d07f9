using System;
using System.Collections.Generic;
using Storage.Server.Contracts;
using Storage.Server.Contracts.Entities;
using Storage.Server.Contracts.Helpers;
using Storage.Server.Dal.Entities;

namespace Storage.Server.Services.AccessRights
{
    /// <summary>
    /// Модель с правами доступа к документу кэшированная в столбце AccessRight в модели Document
    /// Формат для столбца:
    /// [R2U=10,[R1U=10]]
    /// </summary>
    public sealed class AccessRightResponse : AccessRightCommonResponse
    {
        /// <summary>
        /// SharedLinks starts as an empty list, not null, so HasRights can call FastAny on it
        /// directly.
        /// </summary>
        public AccessRightResponse()
        {
            SharedLinks = new List<LinkItem>(0);
        }
        
        /// <summary>
        /// Общий ответ, кототырй берем за осно
        /// </summary>
        public AccessRightCommonResponse Parent { get; set; }
        /// <summary>
        /// Ссылка на расшаренный документ, типа Поделится по ссылке
        /// </summary>
        public List<LinkItem> SharedLinks { get; set; }
        
        public bool IsEnabledExternalLinks { get; set; }
        
        /// <summary>
        /// True if any role right, user right or shared link is present. Parent and
        /// IsEnabledExternalLinks are not consulted.
        /// </summary>
        public bool HasRights => RoleAccessRights.FastAny() || UserAccessRights.FastAny() || SharedLinks.FastAny();
    }

    /// <summary>
    /// Extensions that reduce an AccessRightResponse to one right per entity.
    /// </summary>
    public static class AccessTypeExt
    {
        /// <summary>
        /// Возвращает максимальный доступ для объекта.
        /// Например, если для договора Contract id = 15 нашлись такие права:
        /// R2U=10
        /// R2U=25, 
        /// R2U=4
        /// Тогда вернется словарик, ключ которого в 15, имеет назначен тип 25
        /// </summary>
        /// <param name="response"></param>
        /// <returns></returns>
        public static Dictionary<long, AccessRightBase> GetMaxAccessRights(this AccessRightResponse response)
        {
            // A null response throws. Null or empty right lists are skipped, so a response with no
            // rights gives an empty dictionary.
            ArgumentNullException.ThrowIfNull(response);

            var dict = new Dictionary<long, AccessRightBase>();
            if (response.RoleAccessRights.FastAny())
            {
                foreach (var right in response.RoleAccessRights)
                {
                    // Only a strictly higher Type replaces the stored right. On a tie the first
                    // right seen stays, so a role right is kept over a user right of equal Type.
                    if (!dict.TryGetValue(right.EntityId, out var item) || item.Type < right.Type)
                    {
                        item = right;
                        dict[right.EntityId] = item;
                    }
                }
            }
            // User rights are compared against the role rights already stored. For entity 15 with
            // role Type 10 and user Types 25 and 4, the result holds 25.
            if (response.UserAccessRights.FastAny())
            {
                foreach (var right in response.UserAccessRights)
                {
                    if (!dict.TryGetValue(right.EntityId, out var item) || item.Type < right.Type)
                    {
                        item = right;
                        dict[right.EntityId] = item;
                    }
                }
            }
            return dict;
        }
    }
}
