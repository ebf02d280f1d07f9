/*
 * Declares a sealed type that has no members.
 */
namespace Storage.Server.Contracts.Payments.Repositories
{
    public sealed class WebStudio
    {
    }
}
