/*
 * Tariff kinds; Free is -1, so an unset default of 0 means CloudOffice.
 */
namespace Storage.Server.Contracts.Payments.Entities
{
    public enum PaymentTariffType
    {
        Free = -1,
        CloudOffice = 0,
        FixedPriceCloudAndDesktop = 2,
        CloudAndDesktop = 4,
        DesktopBtc = 8,
        DesktopBtb = 16,
    }
}
