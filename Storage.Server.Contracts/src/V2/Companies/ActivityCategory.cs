/*
 * Gives a name to an integer category and subcategory pair, attached to an activity with a long
 * id.
 */
namespace Storage.Server.Contracts.V2.Companies
{
    public class ActivityCategory
    {
        public long ActivityId { get; set; }

        public int CategoryId { get; set; }

        public int SubCategoryId { get; set; }

        public string Name { get; set; }

    }
}
