/*
 * Declares a request class with no members, so it carries no data.
 */
namespace Storage.Server.Dal.ProhibitingPolicies.Dtos.Requests
{
    public class ValidateActionRuleRequest
    {
    }
}
