using Storage.Server.Contracts.Models;

namespace Storage.Server.Services.Auth.Exceptions;

/// <summary>
/// The user is disabled and may not sign in.
/// </summary>
public sealed class UserDisabledException : Exception
{
    public UserDisabledException(User user) : base($"User \"{user?.Login}\" is disabled")
    {
        User = user;
    }

    /// <summary>
    /// The disabled user.
    /// </summary>
    public User User { get; }
}
