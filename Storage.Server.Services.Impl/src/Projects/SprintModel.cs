/*
 * Holds one sprint of a project: dates, status, type, colour, flags and its task statuses, plus a
 * Parent tree link.
 */
using System;
using System.Collections.Generic;
using Storage.Server.Contracts.Projects;

namespace Storage.Server.Services.Impl.Projects
{
    public sealed class SprintModel
    {
        public long Id { get; set; }
        public string Name { get; set; }
        public string Description { get; set; }
        public long AuthorId { get; set; }
        public long ProjectId { get; set; }
        public DateTime? StartDate { get; set; }
        public string Color { get; set; }
        public ProjectFlags Flags { get; set; }
        public DateTime? EndDate { get; set; }
        public ProjectSprintStatus Status { get; set; }
        public ProjectState? State { get; set; }
        public ProjectSprintType Type { get; set; }
        public List<ProjectStatusType> TaskStatuses { get; set; }
        /// <summary>
        /// Order is nullable here, unlike the non-null Order on ProjectModel.
        /// </summary>
        public long? Order { get; set; }
        /// <summary>
        /// Timestamp, like StartDate and EndDate, is nullable and may be unset.
        /// </summary>
        public DateTime? Timestamp { get; set; }
        public ProjectModelTree Parent { get; set; }
        public long? DeleteUserId { get; set; }
    }
}
