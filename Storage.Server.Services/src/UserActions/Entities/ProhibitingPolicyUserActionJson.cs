/*
 * Identifies one policy by id and name on the shared base.
 */
namespace Storage.Server.Services.UserActions.Entities;

public sealed class ProhibitingPolicyUserActionJson : UserActionJsonBase
{
    public long PolicyId { get; set; }
    public string PolicyName { get; set; }
}
