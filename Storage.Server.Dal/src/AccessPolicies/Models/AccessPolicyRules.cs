/*
 * Holds an access policy's rule settings, which AccessPolicy keeps serialized as JSON.
 */
namespace Storage.Server.Dal.AccessPolicies.Models
{
    public sealed class AccessPolicyRules
    {
        public bool ExmpleFiled { get;  set; }
    }
}
