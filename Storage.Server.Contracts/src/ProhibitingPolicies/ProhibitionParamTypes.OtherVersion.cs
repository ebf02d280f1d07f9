/*
 * Parameter kinds, numbered from 1; a default value of 0 matches no member.
 */
namespace Storage.Server.Contracts.ProhibitingPolicies
{
    public enum ProhibitionParamTypes
    {
        AccessType = 1,

        DirectoryType = 2
    }

}
