/*
 * Describes an entity that a user action refers to by kind, name and numeric id.
 */
using Storage.Server.Contracts;

namespace Storage.Server.Services.UserActions.Entities
{
    public sealed class UserActionEntity
    {
        /// <summary>
        /// Only the kind is required here; Name stays null and Id zero until set.
        /// </summary>
        public UserActionEntity(EntityTypes type)
        {
            Type = type;
        }

        public string Name { get; set; }

        public long Id { get; set; }

        public EntityTypes Type { get; set; }
    }
}
