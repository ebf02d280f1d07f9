using System.Collections.Generic;
using Storage.Server.Contracts.Chat.Entities;
using Storage.Server.Contracts.Chat.V2;
using Storage.Server.Contracts.Chat.V2.Users;

namespace Storage.Server.Contracts.Chat.Repositories
{
    /// <summary>
    /// Email confirmation only counts as used once it has been removed through GetAndDelete. Plain
    /// reads such as GetByKey do not consume a request.
    /// </summary>
    public interface IConfirmRequestsRepository
    {
        /// <summary>
        /// The IP whitelist is kept in the same repository as the confirm requests.
        /// </summary>
        void AddIpWhiteList(string ip);

        bool IsIpInWhiteList(string ip);

        void Add(ConfirmRequestsAdd value);

        /// <summary>
        /// Получить запись и удалить её из базы, только после этого можно гарантировать что она была использована
        /// и только после этого можно подтверждать email у пользователя.
        /// </summary>
        ConfirmRequestEntity GetAndDelete(string nameKey, string hashKey);

        /// <summary>
        /// Получить запись и удалить её из базы,  только после этого можно гарантировать что она была использована
        /// и только после этого можно подтверждать email у пользователя.
        /// </summary>
        ConfirmRequestEntity GetAndDelete(string nameKey, long userId);

        /// <summary>
        /// This is a read-only lookup. The record stays in storage, unlike with GetAndDelete.
        /// </summary>
        ConfirmRequestEntity GetByKey(string nameKey, long userId);

        /// <summary>
        /// userId is nullable, so callers may pass no user at all.
        /// </summary>
        IEnumerable<NotApproved> GetByUserId(long? userId);
        
        IEnumerable<NotApproved> GetByUserIds(ICollection<long> userIds);

        void Update(ConfirmRequestEntity entity);
        
        /// <summary>
        /// Callers that omit withExpired get false.
        /// </summary>
        ConfirmRequestEntity GetByKey(string nameKey, string hashKey, bool withExpired = false);
        
        /// <summary>
        /// Unlike GetByKey, this returns every record matching the pair, not just one.
        /// </summary>
        IEnumerable<ConfirmRequestEntity> GetAll(string nameKey, string hashKey);

        void Clear(ConfirmRequestClear value);

        void Clear(string nameKey, string hashKey);

        /// <summary>
        /// Looking up by customer can yield many records, so this overload returns a sequence.
        /// </summary>
        IEnumerable<ConfirmRequestEntity> GetByKey(string nameKey, int customerId);
    }
}
