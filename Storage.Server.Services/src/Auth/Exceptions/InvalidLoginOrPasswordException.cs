using Storage.Server.Contracts.Models;

namespace Storage.Server.Services.Auth.Exceptions;

/// <summary>
/// The login or the password is wrong.
/// </summary>
public sealed class InvalidLoginOrPasswordException : Exception
{
    public InvalidLoginOrPasswordException(User user) : base("Invalid login or password")
    {
        User = user;
    }

    /// <summary>
    /// The user the login names.
    /// </summary>
    public User User { get; }
}
