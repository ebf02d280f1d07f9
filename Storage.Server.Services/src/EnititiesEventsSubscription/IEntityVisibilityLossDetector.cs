using Storage.Server.Contracts;
using System.Collections.Generic;

namespace Storage.Server.Services.EnititiesEventsSubscription
{
    /// <summary>
    /// Сервис обнаружения потери пользователями видимости сущностей и изменения списка участников подписки
    /// </summary>
    public interface IEntityVisibilityLossDetector
    {
        /// <summary>
        /// Only the users listed in revokedUserIds are checked.
        /// </summary>
        void DetectAccessLoss(EntityTypes entityType, long entityId, ICollection<long> revokedUserIds);

        /// <summary>
        /// Superadmins keep their subscriptions.
        /// </summary>
        void UnsubscribeNonSuperAdmins(EntityTypes entityType, long entityId);
    }
}
