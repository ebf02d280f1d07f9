/*
 * Creates and updates users and keeps their roles, tab settings and news feeds in step. Create
 * builds an enabled user with a local SHA-512 password hash and saves it through the user service;
 * only if that save succeeds does it sync roles, store tabs as JSON and link customer feeds.
 * Update loads the stored user, refuses deleted users and the Deleted status, and rehashes a new
 * password through the password service with the contact's external id. It then saves the user,
 * tabs and roles, and expires active tokens when the roles changed or the user has just been
 * disabled.
 */
using System;
using System.Text;
using System.Security.Cryptography;

namespace Storage.Server.Services.Impl
{
    using System.Linq;

    using Storage.Server.Contracts;
    using Storage.Server.Contracts.Models;
    using Storage.Server.Contracts.Helpers;
    using Storage.Server.Dal.Auth;
    using Storage.Server.Dal.Settings;
    using Storage.Server.Dal.Settings.Entities;
    using Storage.Server.Dal.Users;

    using Newtonsoft.Json;
    using Storage.Server.Services.Users;
    using Storage.Server.Services.Auth;
    using Storage.Server.Services.Auth.Exceptions;

    public sealed class UserManager : IUserManager
    {
        private readonly IUserRepository _userRepository;
        private readonly IRoleRepository _roleRepository;
        private readonly IUserService _userService;
        private readonly IUserSettingsRepository _userSettingsRepository;
        private readonly INewsFeedRepository _newsFeedRepository;
        private readonly IAccessTokenRepository _accessTokenRepository;
        private readonly IPasswordService _passwordService;

        public UserManager(IUserRepository userRepository, IRoleRepository roleRepository, IUserService userService, IUserSettingsRepository userSettingsRepository, INewsFeedRepository newsFeedRepository, IAccessTokenRepository accessTokenRepository, IPasswordService passwordService)
        {
            _userRepository = userRepository;
            _roleRepository = roleRepository;
            _userService = userService;
            _userSettingsRepository = userSettingsRepository;
            _newsFeedRepository = newsFeedRepository;
            _accessTokenRepository = accessTokenRepository;
            _passwordService = passwordService;
        }

        public bool Create(UserCreateOptions options)
        {
            var user = new User
            {
                CustomerId = options.CustomerId,
                Login = options.Login,
                Name = options.Name,
                PasswordHash = GetPasswordHash(options.Password),
                Status = UserStatus.Enabled,
            };

            var result = _userService.Save(user);
            if (!result)
            {
                // A failed save leaves roles, tabs and feeds untouched.
                return false;
            }

            UpdateUserRoles(user, options.Roles);
            UpdateUserTabs(user, options.Tabs);

            LinkDefaultNewsFeeds(user);

            return true;
        }

        public bool Update(UserUpdateOptions options)
        {
            var user = _userRepository.Get(options.Id);
            if (user.Status == UserStatus.Deleted)
            {
                // The exception carries the requested login, not the stored one.
                throw new UserNotFoundException(options.Login);
            }

            if (options.Status == UserStatus.Deleted)
            {
                // Deleted cannot be set through Update; it is rejected with
                // IndexOutOfRangeException before any field is changed.
                throw new System.IndexOutOfRangeException("User status not be set to \"Deleted\"");
            }

            // True only on a change into Disabled: Enabled to Disabled gives true, while Disabled
            // to Disabled gives false, so tokens are not expired again unless roles change.
            var isUserDisabled = user.Status != UserStatus.Disabled && options.Status == UserStatus.Disabled;

            user.Login = options.Login;
            user.Name = options.Name;
            user.Status = options.Status;
            // A null, empty or whitespace password keeps the existing hash.
            if (!string.IsNullOrWhiteSpace(options.Password))
            {
                user.PasswordHash = _passwordService.GetHash(options.Password, user.Contact?.ExternalId);
            }

            _userService.Update(user);
            UpdateUserTabs(user, options.Tabs);

            // update user roles and mark all users tokens
            if (UpdateUserRoles(user, options.Roles) || isUserDisabled)
            {
                // UpdateUserRoles sits on the left of || so it always runs; with the operands
                // swapped, short-circuiting would skip the role sync whenever the user is being
                // disabled.
                _accessTokenRepository.MarkActiveTokensAsExpired(user.Id);
            }

            return true;
        }

        /// <summary>
        /// Обновляет табы пользователя пользователя
        /// </summary>
        private void UpdateUserTabs(User user, System.Collections.Generic.List<UserTab> tabs)
        {
            // With no stored settings row, a new entity is created and saved.
            var settings = _userSettingsRepository.Get(user.Id) ?? new Dal.Settings.Entities.UserSetting();
            foreach (var tab in tabs)
            {
                // This overwrites Settings on the caller's tab objects, and the container is
                // serialized again below, so each tab's settings end up as a JSON string inside
                // the outer JSON. A null tabs list throws here.
                tab.Settings = Newtonsoft.Json.JsonConvert.SerializeObject(tab.Settings);
            }

            settings.UserId = user.Id;
            settings.Json = JsonConvert.SerializeObject(new UserSettingsContainer
            {
                Tabs = tabs
            });
            _userSettingsRepository.Save(settings);
        }

        /// <summary>
        /// Обновляет роли пользователя
        /// </summary>
        /// <returns>Флаг, что состав ролей был изменен</returns>
        private bool UpdateUserRoles(User user, System.Collections.Generic.List<long> roleIds)
        {
            var result = false;
            var userRoleIds = _roleRepository.GetByUser(user).Select(role => role.Id).ToList();

            // A null list leaves roles unchanged and returns false; an empty list removes every
            // current role.
            if (roleIds != null)
            {
                // Roles are synced as a set difference: current {1, 2} and requested {2, 3} remove
                // 1, add 3, and return true.
                var removableRoleIds = userRoleIds.FindAll(roleId => !roleIds.Contains(roleId));             
                foreach (var removableRoleId in removableRoleIds)
                {
                    _roleRepository.DeleteUserRole(user.Id, removableRoleId);
                }

                var insertedRoleIds = roleIds.FindAll(roleId => !userRoleIds.Contains(roleId));
                foreach (var insertedRoleId in insertedRoleIds)
                {
                    _roleRepository.AddUserRole(user.Id, insertedRoleId);
                }   

                result = removableRoleIds.FastAny() || insertedRoleIds.FastAny();
            }

            return result;
        }

        private void LinkDefaultNewsFeeds(User user)
        {
            // ленты созданные администраторами 
            var staticCustomersFeeds = _newsFeedRepository.CustomerNewsFeeds(user.CustomerId)
                .Where(feed => (long)feed.Type > 3)
                .Select(feed => new NewsFeedChange() { Id = feed.Id, Type = ChangeType.Add })
                .ToList();

            _newsFeedRepository.Link(user.Id, staticCustomersFeeds);
        }

        private static string GetPasswordHash(string password)
        {
            // A null password is hashed as the empty string. The result is the Base64 of a 64-byte
            // SHA-512 digest, so it is always 88 characters.
            password = password ?? string.Empty;
            var data = new ASCIIEncoding().GetBytes(password);
            using (var sha512 = SHA512.Create())
            {
                return Convert.ToBase64String(sha512.ComputeHash(data));
            }
        }
    }

    /// <summary>
    /// The JSON shape stored in the user's settings row, holding only the tab list.
    /// </summary>
    internal class UserSettingsContainer
    {
        public System.Collections.Generic.List<UserTab> Tabs { get; set; }
    }
}
