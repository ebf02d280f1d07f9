/*
 * Holds one project task: its identity, ownership, scheduling, time figures and flags, plus
 * optional related lists. SubTasks nests further task models, and Parent links to a lightweight
 * ProjectModelTree chain instead of a full model.
 */
using System;
using System.Collections.Generic;
using Storage.Server.Contracts.Models;
using Storage.Server.Contracts.Projects;

namespace Storage.Server.Services.Impl.Projects.Entities
{
    public sealed class ProjectTaskModel
    {
        public Int64 Id { get; set; }
        public Int64 TypeId { get; set; }
        public Int64 AuthorId { get; set; }
        /// <summary>
        /// ParentId and Parent are separate properties, and nothing here keeps them in step.
        /// </summary>
        public Int64? ParentId { get; set; }
        public Int64? PerformerId { get; set; }
        public Int64? PerformerRoleId { get; set; }
        public Int32 Priority { get; set; }
        public Int64 Order { get; set; }
        public Int64? Status { get; set; }
        public string Key { get; set; }
        public string Title { get; set; }
        public string Description { get; set; }
        public Int64? SprintId { get; set; }
        public Int64 ProjectId { get; set; }
        public DateTime? Timestamp { get; set; }
        public DateTime? Updated { get; set; }
        public DateTime? StartDate { get; set; }
        public DateTime? EndDate { get; set; }
        public DateTime? DueDate { get; set; }
        public Int64? Estimated { get; set; }
        public Int64? TimeLeft { get; set; }
        public Int64? TimeSpent { get; set; }
        /// <summary>
        /// The Has flags are stored apart from the lists below, so a flag can be set while the
        /// matching list is null.
        /// </summary>
        public Boolean HasLinks { get; set; }
        public Boolean HasAttributes { get; set; }
        public Boolean HasAttachments { get; set; }
        public Boolean HasChildren { get; set; }
        public ProjectState? State { get; set; }
        public Boolean WasRead { get; set; }


        public List<ProjectTaskActivity> Activities { get; set; }
        public List<ProjectAttachment> Attachments { get; set; }
        public List<ProjectTaskLink> Links { get; set; }
        public List<ProjectTaskAttributeValue> Attributes { get; set; }
        public List<ProjectTaskModel> SubTasks { get; set; }
        public ProjectModelTree Parent { get; set; }
        /// <summary>
        /// Nullable; a value holds the id of the user recorded as deleting the task.
        /// </summary>
        public Int64? DeleteUserId { get; set; }
    }
}
