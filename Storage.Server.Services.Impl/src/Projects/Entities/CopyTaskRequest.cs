/*
 * Carries the inputs of a task copy: the task ids, the target project and sprint, the acting user,
 * and optional performer, title and status values.
 */
using System;
using System.Collections.Generic;
using Storage.Server.Contracts.Models;

namespace Storage.Server.Services.Impl.Projects.Entities
{
    public sealed class CopyTaskRequest
    {
        public List<Int64> Ids { get; set; }
        public Int64 ToProjectId { get; set; }
        public Int64 ToSprintId { get; set; }
        public User User { get; set; }
        public Int64? PerformerId { get; set; }
        public string Title { get; set; }
        public long? Status { get; set; }
    }
}
