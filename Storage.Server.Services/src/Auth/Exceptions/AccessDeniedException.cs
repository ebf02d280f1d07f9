using Storage.Server.Contracts.Models;

namespace Storage.Server.Services.Auth.Exceptions;

/// <summary>
/// The user may not use the application or object asked for.
/// </summary>
public sealed class AccessDeniedException : Exception
{
    public AccessDeniedException(User user, string message) : base(message)
    {
        User = user;
    }

    /// <summary>
    /// The user who was refused.
    /// </summary>
    public User User { get; }
}
