using System.Collections.Generic;
using Storage.Server.Contracts.Chat.V2.Users;
using Storage.Server.Contracts.Models;

namespace Storage.Server.Contracts.V2.Users
{
    /// <summary>
    /// Reads user avatars and avatar metadata.
    /// </summary>
    public interface IAvatarManager
    {
        /// <summary>
        /// Shorthand for reading a user avatar. The overload below takes the entity type
        /// explicitly.
        /// </summary>
        AvatarData GetAvatar(long userId, int numPhoto);
        /// <summary>
        /// Загружает аватарки для контактов
        /// </summary>
        /// <param name="ids"></param>
        /// <returns></returns>
        List<AvatarData> GetAvatarContacts(IEnumerable<long> ids);
        /// <summary>
        /// Загружает аватар
        /// </summary>
        /// <param name="entityId"></param>
        /// <param name="avatarType"></param>
        /// <param name="numPhoto"></param>
        /// <returns></returns>
        AvatarData GetAvatar(long entityId, AvatarType avatarType, int numPhoto);
        /// <summary>
        /// Загружает информацию об аватарке
        /// </summary>
        /// <param name="entityIds"></param>
        /// <param name="avatarType"></param>
        /// <returns></returns>
        IEnumerable<AvatarMetadata> GetAvatarsInfo(IEnumerable<long> entityIds, AvatarType avatarType);

        /// <summary>
        /// Drops cached avatars so that later reads load fresh data.
        /// </summary>
        void ClearCache();
    }
}
