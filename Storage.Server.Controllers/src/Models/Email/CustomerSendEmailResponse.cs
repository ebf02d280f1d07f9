/*
 * Response listing the customers that are not configured and the ones mail was not sent for, as
 * catalog values.
 */
using Storage.Server.Contracts.Entities;

namespace Storage.Server.Controllers.Models.Email;

public class CustomerSendEmailResponse
{
    public List<CatalogValue> NotConfiguredCustomers { get; set; } = null!;

    public List<CatalogValue> NotSendedFor { get; set; } = null!;
}
