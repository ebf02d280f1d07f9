/*
 * Contract for objects that expose a read-only long identifier.
 */
namespace Storage.Server.Contracts.Chat
{
    public interface IIdentifyed
    {
        long Id { get; }
    }
}
