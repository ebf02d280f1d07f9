/*
 * Kinds of link target. Values start at 1 and jump from 4 to 8, so an unset value of 0 matches no
 * member.
 */
namespace Storage.Server.Contracts.Entities
{
    public enum LinkType
    {
        Unknown = 1,
        Document = 2,
        OfflineDocument = 3,
        File = 4,
        Directory = 8
    }
}
