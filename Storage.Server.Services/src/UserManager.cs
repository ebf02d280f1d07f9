/*
 * Defines the options for creating and updating a user, and the contract that applies them. Both
 * option types share name, login, status, password, roles and tabs. Creating adds the customer id
 * and updating adds the user Id. Create and Update each return their result as a bool.
 */
using System.Collections.Generic;
using Microsoft.Extensions.Logging;
using Storage.Server.Dal;
using Storage.Server.Dal.Users;
using Storage.Server.Contracts;
using Storage.Server.Contracts.Models;
using Storage.Server.Services.Events;

namespace Storage.Server.Services
{
    public class BaseUserOptions
    {
        public string Name { get; set; }

        public string Login { get; set; }

        public UserStatus Status { get; set; }

        public string Password { get; set; }

        #nullable enable
        /// <summary>
        /// This is the only member marked as nullable, so Roles may be null when options are built.
        /// </summary>
        public List<long>? Roles { get; set; }
        #nullable disable

        public List<UserTab> Tabs { get; set; }
    }

    public class UserCreateOptions : BaseUserOptions
    {
        public int CustomerId { get; set; }
    }

    public class UserUpdateOptions : BaseUserOptions
    {
        public int Id { get; set; }
    }

    public interface IUserManager
    {
        bool Create(UserCreateOptions options);

        bool Update(UserUpdateOptions options);
    }
}
