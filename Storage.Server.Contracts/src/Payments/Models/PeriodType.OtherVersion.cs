/*
 * Period length: Month, which is 0 and the default, or Year.
 */
namespace Storage.Server.Contracts.Payments.Models
{
    public enum PeriodType
    {
        Month,
        Year
    }
}
