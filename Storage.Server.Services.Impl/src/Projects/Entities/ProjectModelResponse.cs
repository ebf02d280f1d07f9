/*
 * Bundles projects, sprints and tasks as three separate flat lists in one response object.
 */
using System.Collections.Generic;


namespace Storage.Server.Services.Impl.Projects.Entities
{
    public sealed class ProjectModelResponse
    {
        public List<ProjectModel> Projects { get; set; }
        public List<SprintModel> Sprints { get; set; }
        public List<ProjectTaskModel> Tasks { get; set; }
    }
}
