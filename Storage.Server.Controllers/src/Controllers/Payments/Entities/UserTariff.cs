/*
 * Response shape giving a customer's current tariff, its status and expiry date, and its user and
 * disk usage counters.
 */
using Storage.Server.Contracts.Payments.Entities;

namespace Storage.Server.Controllers.Controllers.Payments.Entities;

public sealed class UserTariff
{
    public int Id { get; set; }
    public string? Name { get; set; }
    public DateTime Date { get; set; }
    public UserTariffStatus Status { get; set; }
    public UserTariffCounter UserCounter { get; set; }
    public UserTariffCounter DiskCounter { get; set; }
    public PaymentTariff? Tariff { get; set; }
}
