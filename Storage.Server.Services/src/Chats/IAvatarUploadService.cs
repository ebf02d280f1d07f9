using System.Collections.Generic;
using Storage.Server.Contracts.Chat.V2.Users;

namespace Storage.Server.Services.Chats
{
    /// <summary>
    /// Stores and removes user avatars.
    /// </summary>
    public interface IAvatarUploadService
    {
        /// <summary>
        /// Загружает аватар по файлу, лежащему в AvatarUpdateData
        /// </summary>
        /// <param name="file"></param>
        /// <returns></returns>
        long UploadAvatar(AvatarUpdateData file);

        /// <summary>
        /// Удаляет аватар по переданной сущности
        /// </summary>
        /// <param name="entities"></param>
        /// <returns></returns>
        void DeleteAvatar(IEnumerable<PersistAvatarEntity> entities);
    }
}
