/*
 * Immutable pair of a customer id and a UTC offset in minutes, both set once by the constructor.
 */
namespace Storage.Server.Services.EnititiesEventsSubscription;

public sealed class SubscriptionOwnerInfo
{
    public SubscriptionOwnerInfo(int customerId, int utcOffsetMinutes)
    {
        CustomerId = customerId;
        UtcOffsetMinutes = utcOffsetMinutes;
    }

    public int CustomerId { get; }

    public int UtcOffsetMinutes { get; }
}
