using Storage.Server.Services.Chats.Entities;

namespace Storage.Server.Services.Chats
{
    /// <summary>
    /// Manages the per-user set of pinned chats.
    /// </summary>
    public interface IPinnedChatsService
    {
        /// <summary>
        /// Привязать чат к учетной записи
        /// </summary>
        void PinChat(long userId, string chatUid);

        /// <summary>
        /// Получить список закрепленных чатов
        /// </summary>
        GetPinnedChatsResponse GetPinnedChats(long userId);

        /// <summary>
        /// Открепить переданный чат для переданного пользователя
        /// </summary>
        void UnpinChat(long userId, string chatUid);

        /// <summary>
        /// Открепить все чаты для переданного пользователя
        /// </summary>
        void UnpinAllChats(long userId);
    }
}
