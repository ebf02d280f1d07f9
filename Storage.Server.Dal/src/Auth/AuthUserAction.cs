/*
 * Records one authentication event: its action type, the user id, login and name when present, the
 * time, and the client's OS, browser, IP address and device kind.
 */
using Storage.Server.Contracts.Models;

namespace Storage.Server.Dal.Auth
{
    public sealed class AuthUserAction
    {
        public AuthActionType AuthActionType { get; set; }

        public long? UserId { get; set; }

        /// <summary>
        /// Логин залогинившегося пользователя
        /// </summary>
        public string? Login { get; set; }

        public string? Name { get; set; }

        public DateTime Date { get; set; }

        public string? Os { get; set; }

        public string? Browser { get; set; }

        public string? Ip { get; set; }

        public DeviceKindType? DeviceType { get; set; }
    }
}
