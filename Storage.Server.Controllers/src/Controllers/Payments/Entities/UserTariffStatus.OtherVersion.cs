/*
 * Two-state tariff flag; Disabled, as member zero, is the default.
 */
namespace Storage.Server.Controllers.Controllers.Payments.Entities
{
  public enum UserTariffStatus
  {
    Disabled,
    Enabled
  }
}
