/*
 * Holds one project with its settings, flags and status, plus optional nested data. Children nests
 * further ProjectModel instances, and Sprints, TaskStatuses, TaskTypes and UserIds attach related
 * data. Parent points to a ProjectModelTree chain.
 */
using System.Collections.Generic;
using Storage.Server.Contracts;
using Storage.Server.Contracts.Projects;

namespace Storage.Server.Services.Impl.Projects
{
    public sealed class ProjectModel
    {
        public long Id { get; set; }
        public string Name { get; set; }
        public string Description { get; set; }
        /// <summary>
        /// ImageBase64 and ImageId are independent properties, so either, both or neither can be
        /// set.
        /// </summary>
        public string ImageBase64 { get; set; }
        public string Color { get; set; }
        public long? ImageId { get; set; }
        public string Key { get; set; }
        public int CustomerId { get; set; }
        public ProjectType Type { get; set; }
        public long OwnerId { get; set; }
        public long Order { get; set; }
        public ProjectFlags Flags { get; set; }       
        public long? DeleteUserId { get; set; }
        public long? ParentId { get; set; }
        public long? IconId { get; set; }
        public int? TemplateId { get; set; }
        public ProjectStatus Status { get; set; }
        /// <summary>
        /// Status is always present, while State is nullable and may be absent.
        /// </summary>
        public ProjectState? State { get; set; }
        public System.DateTime? Timestamp { get; set; }
        public List<ProjectModel> Children { get; set; }
        public AccessType AccessType { get; set; }
        public List<SprintModel> Sprints { get; set; }
        public List<ProjectStatusType> TaskStatuses { get; set; }
        public List<ProjectTaskType> TaskTypes { get; set; }
        public List<long> UserIds { get; set; }
        public ProjectModelTree Parent { get; set; }
    }
}
