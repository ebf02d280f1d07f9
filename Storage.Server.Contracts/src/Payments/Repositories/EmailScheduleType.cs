/*
 * Kinds of scheduled email, pinned to explicit values 0–5: five relate to license expiry at
 * different offsets, and one to activation.
 */
namespace Storage.Server.Contracts.Payments.Repositories
{
    public enum EmailScheduleType
    {
        ExpireLicenseZero = 0,
        ExpireLicenseBeforeOneDay = 1,

        ExpireLicenseBeforeSevenDay = 2,

        ExpireLicenseBefore14Day = 3,

        ExpireLicenseAfter7Days = 4,

        ActivationLicense = 5
    }
}
