namespace Storage.Server.Services.Auth.Exceptions;

/// <summary>
/// No user has the given login.
/// </summary>
public sealed class UserNotFoundException : Exception
{
    public UserNotFoundException(string login) : base($"User \"{login}\" not found")
    {
        Login = login;
    }

    /// <summary>
    /// The login that was looked for.
    /// </summary>
    public string Login { get; }
}
