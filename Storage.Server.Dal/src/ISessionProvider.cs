/*
 * Supplies a session context and can optionally be given an existing external context.
 */
namespace Storage.Server.Dal
{
    public interface ISessionProvider
    {
        ISessionContext Get(ISessionContext externalContext = null);
    }
}
