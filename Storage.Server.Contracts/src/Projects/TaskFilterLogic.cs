/*
 * How filter conditions combine: And is zero, the default, and Or is one.
 */
namespace Storage.Server.Contracts.Projects
{
    public enum TaskFilterLogic
    {
        And,

        Or
    }
}
