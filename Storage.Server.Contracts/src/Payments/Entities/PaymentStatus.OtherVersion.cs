/*
 * Payment states; Pending is 0, so a default value reads as Pending.
 */
namespace Storage.Server.Contracts.Payments.Entities
{
    public enum PaymentStatus
    {
        Pending = 0,
        WaitingForCapture = 1,
        Succeeded = 2,
        Canceled = 3,
    }
}
