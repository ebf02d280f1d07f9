/*
 * Two authorization modes, preregistration and autoregistration, with fixed values 0 and 1.
 */
namespace Storage.Server.Services.Impl.Managers
{
    public enum AuthVersion
    {
        Preregistration = 0,

        Autoregistration = 1
    }
}
