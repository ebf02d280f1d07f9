/*
 * Adapts a storage User into the IUserInfo shape that the CalDav server library uses for
 * authorization. It copies the id, full contact name, email and login, and keeps the original
 * user.
 */
using DevGroup.iCalendar.CalDav.Server.Interfaces;
using Storage.Server.Contracts.Helpers;
using Storage.Server.Contracts.Models;

namespace Storage.Server.Services.Impl.Events
{
    /// <summary>
    /// Параметры пользователя
    /// Используются для авторизации в DevGroup.iCalendar.CalDav.Server
    /// </summary>
    public sealed class CalDavUserInfo : IUserInfo
    {
        private CalDavUserInfo(User user)
        {
            User = user;

            if (user != null)
            {
                Id = user.Id.ToString();
                Name = user.Contact.GetFullName();
                Email = user.Email;
                Login = user.Login;
            }
        }


        public string Id { get; set; }
        public string Name { get; set; }
        public string Email { get; set; }
        public string Login { get; set; }
        public User User { get; set; }

        public static CalDavUserInfo Create(User user)
        {
            // With the constructor private, this is the only way to get an instance, and a null
            // user gives null, not an empty info object.
            return user == null ? null : new CalDavUserInfo(user);
        }
    }
}
