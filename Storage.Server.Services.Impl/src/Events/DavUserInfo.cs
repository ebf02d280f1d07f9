/*
 * Wraps a domain User in the CalDAV server's IUserInfo shape, copying its id as a string, full
 * contact name, email and login, and keeping the source User for later use.
 */
using DevGroup.iCalendar.CalDav.Server.Interfaces;
using Storage.Server.Contracts.Models;
using Storage.Server.Contracts.Helpers;

namespace Storage.Server.Services.Impl.Events
{
    public sealed class DavUserInfo : IUserInfo
    {
        public string? Id { get; set; }
        public string? Name { get; set; }
        public string? Email { get; set; }
        public string? Login { get; set; }
        public User? User { get; set; }

        private DavUserInfo(User? user)
        {
            User = user;
            if (user is not null)
            {
                Id = user.Id.ToString();
                Name = user.Contact.GetFullName();
                Email = user.Email;
                Login = user.Login;
            }
        }

        /// <summary>
        /// Returns null for a null user, so the constructor is only ever reached with a non-null
        /// user and callers must handle the null result.
        /// </summary>
        public static DavUserInfo? Create(User? user)
        {
            if (user == null)
            {
                return null;
            }

            return new DavUserInfo(user);
        }
    }
}
