/*
 * Attribute kinds with power-of-two values from 1 to 8; NotStated is zero.
 */
namespace Storage.Server.Contracts.Projects
{
    public enum ProjectAttributeType : int
    {
        NotStated = 0,
        Text = 1,
        Link = 2,
        Variants = 4,
        Collection = 8
    }
}
