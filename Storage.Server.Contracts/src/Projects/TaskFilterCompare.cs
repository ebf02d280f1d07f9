/*
 * Comparison operators for task filters, giving most of them one bit each.
 */
namespace Storage.Server.Contracts.Projects
{
    public enum TaskFilterCompare
    {
        None = 0,
		Equal = 1,
        MoreThan = 2,
        LessThan = 4,
        /// <summary>
        /// MoreThan + Equal is 2 + 1 = 3, and LessOrEqual is 4 + 1 = 5.
        /// </summary>
        MoreOrEqual = MoreThan + Equal,
        LessOrEqual = LessThan + Equal,
        IsEmpty = 8,
        IsNotEmpty = 16,

        NotEqual = 32,
		Like = 64
    }
}
