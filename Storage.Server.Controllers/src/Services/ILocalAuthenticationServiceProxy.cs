namespace Storage.Server.Controllers.Services
{
    /// <summary>
    /// Local sign-in operations behind the federation proxy: accounts homed on another federation
    /// server are signed in there, all others by the plain <see cref="ILocalAuthenticationService"/>.
    /// </summary>
    public interface ILocalAuthenticationServiceProxy : ILocalAuthenticationService
    {
    }
}
