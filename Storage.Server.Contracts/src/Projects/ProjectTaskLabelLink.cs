/*
 * Links a label, by LabelId, to any entity identified by its id together with its EntityTypes
 * value.
 */
namespace Storage.Server.Contracts.Projects
{
    public sealed class ProjectTaskLabelLinkEntity
    {
        public long Id { get; set; }
        public long EntityId { get; set; }
        public EntityTypes EntityType { get; set; }
        public long LabelId { get; set; }
    }
}
