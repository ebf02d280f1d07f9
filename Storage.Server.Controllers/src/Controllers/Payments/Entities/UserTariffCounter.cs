/*
 * Pairs a used amount with the allowed amount for one tariff limit.
 */
namespace Storage.Server.Controllers.Controllers.Payments.Entities;

public sealed class UserTariffCounter
{
    public double CurrentAmount { get; set; }
    public double PossibleAmount { get; set; }
}
