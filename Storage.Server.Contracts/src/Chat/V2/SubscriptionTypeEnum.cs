/*
 * Subscription kinds; Deleted is -1, Default zero, then Public and Private.
 */
namespace Storage.Server.Contracts.Chat.V2
{
    public enum SubscriptionTypeEnum
    {
        Deleted = -1,
        Default = 0,
        Public = 1,
        Private = 2
    }
}
