/*
 * Request body that applies settings of the given type to one customer id.
 */
using Storage.Server.Contracts.ServerSettings;

namespace Storage.Server.Controllers.Models.Customer;

public class SetCustomerSettingsModel
{
    public int CustomerId { get; set; }

    public CustomerSettingType Type { get; set; }

    public ServerSettingsModel Settings { get; set; } = null!;
}
