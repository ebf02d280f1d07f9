/*
 * Carries one authentication event: login, action type, time, user agent and IP, plus a UserId
 * that may be null.
 */
using Storage.Server.Dal.Auth;

namespace Storage.Server.Services.Messages;

public sealed class AddUserAuthHistoryMessage
{
    public long? UserId { get; set; }

    public string Login { get; set; }

    public AuthActionType AuthActionType { get; set; }

    public DateTime Date { get; set; }

    public string UserAgent { get; set; }

    public string Ip { get; set; }
}
