/*
 * A lightweight node linking a project's id, name, access type and parent id to its parent node,
 * so ancestors can be walked.
 */
using System.Linq.Expressions;
using Storage.Server.Contracts;
using Storage.Server.Contracts.Projects;


namespace Storage.Server.Services.Impl.Projects
{
    public sealed class ProjectModelTree
    {
        public long Id { get; set; }
        public string Name { get; set; }
        public  long? ParentId { get; set; }
        public ProjectModelTree Parent { get; set; }
        public AccessType AccessType { get; set; }
    }
}
