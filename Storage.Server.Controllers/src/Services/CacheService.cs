/*
 * Holds a user cache keyed by user id and a ticket cache keyed by string. RemoveUser evicts one
 * user's entry so that the next read for that id cannot be served from this cache.
 */
using Microsoft.AspNetCore.Authentication;
using Storage.Server.Contracts.Models;
using Storage.Server.Services;

namespace Storage.Server.Controllers.Services
{
    public sealed class CacheService : ICacheService
    {
        private readonly ICache<long, User> _cacheUser;   
        private readonly ICache<string, AuthenticationTicket> _cacheTicket;

        public CacheService(
            ICache<long, User> cacheUser, 
            ICache<string, AuthenticationTicket> cacheTicket)
        {
            _cacheUser = cacheUser;
            _cacheTicket = cacheTicket;
        }

        public void RemoveUser(long userId)
        {
            _cacheUser.Delete(userId);
        }
    }
}
