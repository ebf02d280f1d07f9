/*
 * Pairs a project list with a lookup of ProjectModelTree nodes keyed by long.
 */
using System.Collections.Generic;


namespace Storage.Server.Services.Impl.Projects
{
    public sealed class ProjectResultContainer
    {
        public List<ProjectModel> Projects { get; set; }
        public Dictionary<long, ProjectModelTree> Tree { get; set; }
    }
}
