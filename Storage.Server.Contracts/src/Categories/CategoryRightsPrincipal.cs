/*
 * A user or role that holds rights on a category, with its name.
 */
namespace Storage.Server.Contracts.Categories
{
    public sealed class CategoryRightsPrincipal
    {
        public long Id { get; set; }

        public string Name { get; set; }
    }
}
