using System;
using Storage.Server.Services.Projects;

namespace Storage.Server.Services.Impl.Projects
{

    public sealed partial class ProjectService : IProjectService, IDisposable
    {
    }
}
