/*
 * State of a subscription's notification window, with zero as Unknown.
 */
namespace Storage.Server.Contracts.EnititiesEventsSubscription.Enums;

public enum SubscriptionNotificationsWindowStatuses
{
    Unknown = 0,
    
    Open = 1,

    InProgress = 2
}
