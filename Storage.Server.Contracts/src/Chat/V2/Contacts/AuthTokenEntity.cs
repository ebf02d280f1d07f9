/*
 * A token pair with expiry time, owner id and type; the sealed AuthTokenEntity adds its own id, a
 * loaded user and a client hash.
 */
using System;
using Storage.Server.Contracts.Models;

namespace Storage.Server.Contracts.Chat.V2.Contacts
{
    public sealed class AuthTokenEntity : AuthTokenEntityBase
    {
        public long Id { get; set; }
        public Models.User User { get; set; }
        public string ClientHash { get; set; }
    }

    public class AuthTokenEntityBase
    {
        public string AuthToken { get; set; }
        public string RefreshToken { get; set; }
        public long? UserId { get; set; }
        public DateTime ExpiredAt { get; set; }
        public string Type { get; set; }

        /// <summary>
        /// Copies only the base fields into a new base instance, so cloning an AuthTokenEntity
        /// drops Id, User and ClientHash and the copy is not an AuthTokenEntity.
        /// </summary>
        public AuthTokenEntityBase Clone()
        {
            return new AuthTokenEntityBase
            {
                AuthToken = this.AuthToken,
                RefreshToken = this.RefreshToken,
                UserId = this.UserId,
                ExpiredAt = this.ExpiredAt,
                Type = this.Type,
            };
        }
    }
}
