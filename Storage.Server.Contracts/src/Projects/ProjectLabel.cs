/*
 * Holds a label's name and color within one project, with its owner's id; Color is a plain string.
 */
namespace Storage.Server.Contracts.Projects
{
    public sealed class ProjectLabel
    {
        public long OwnerId { get; set; }
        public long Id { get; set; }
        public string Name { get; set; }
        public string Color { get; set; }
        public long ProjectId { get; set; }
    }
}
