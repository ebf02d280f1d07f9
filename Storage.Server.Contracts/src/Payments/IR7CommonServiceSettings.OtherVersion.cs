/*
 * Read-only settings: an API URL and an R7UserAuth user.
 */
using Storage.Server.Contracts.Payments.Entities;

namespace Storage.Server.Contracts.Payments
{
    public interface IR7CommonServiceSettings
    {
        string ApiUrl { get; }
        R7UserAuth User { get; }

    }
}
