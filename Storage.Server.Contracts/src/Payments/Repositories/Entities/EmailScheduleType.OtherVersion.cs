/*
 * Kinds of scheduled license emails; values are implicit from 0, so inserting a member renumbers
 * every later one.
 */
namespace Storage.Server.Contracts.Payments.Repositories.Entities
{
    public enum EmailScheduleType
    {
        ExpireLicenseZero,
        ExpireLicenseBeforeOneDay,
        ExpireLicenseBeforeSevenDay,
        ExpireLicenseBefore14Day,
        ExpireLicenseAfter7Days,
        ActivationLicense
    }
}
