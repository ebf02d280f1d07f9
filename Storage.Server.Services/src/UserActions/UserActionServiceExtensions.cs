using System;
using System.Collections.Generic;
using Storage.Server.Contracts;
using Storage.Server.Dal.UserActions.Entities;

namespace Storage.Server.Services.UserActions
{
    /// <summary>
    /// Short form for writing one user action to the audit log.
    /// </summary>
    public static class UserActionServiceExtensions
    {
        /// <summary>
        /// Saves one action of the user, now: its type, the object it was made with (stored as the
        /// action's JSON), a description and, when given, the entity it concerns.
        /// </summary>
        public static void LogUserActions(this IUserActionService service, long userId, UserActionType type, object data,
            string description, EntityTypes entityType = EntityTypes.Unknown, long? entityId = null)
        {
            ArgumentNullException.ThrowIfNull(service);

            service.Save(new List<UserActionData>
            {
                new UserActionData
                {
                    UserId = userId,
                    Date = DateTime.UtcNow,
                    Type = type,
                    TypeName = type.ToString(),
                    Description = description,
                    Obj = data,
                    EntityType = entityType,
                    EntityId = entityId
                }
            });
        }
    }
}
