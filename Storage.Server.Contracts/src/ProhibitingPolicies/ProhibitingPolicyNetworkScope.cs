/*
 * Network scope of a prohibiting policy: Any is zero, then Internal and External.
 */
namespace Storage.Server.Contracts.ProhibitingPolicies
{
    public enum ProhibitingPolicyNetworkScope
    {
        Any = 0,
        Internal = 1,
        External = 2
    }
}
