/*
 * States of a flexible table. Delete is 16, far from the small states, and Inactive is -1.
 */
namespace Storage.Server.Contracts.FlexibleTable
{
    public enum FlexibleTableState
    {
        Inactive = -1,
        Unknown = 0,
        Active = 1,
        Archive = 2,
        Delete = 16,
        /// <summary>The same as Delete.</summary>
        Deleted = Delete
    }
}
