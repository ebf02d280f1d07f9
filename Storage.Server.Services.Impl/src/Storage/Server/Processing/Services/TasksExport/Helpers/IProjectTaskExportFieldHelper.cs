/*
 * Task export contract: it maps a field described by a MapFieldRequest to a string and lists the
 * export field names, with culture optional and defaulting to null.
 */
using System.Collections.Generic;
using Storage.Server.Contracts.Projects;
using Storage.Server.Services.Impl.Projects;

namespace Storage.Server.Processing.Services.TasksExport.Helpers
{
    public interface IProjectTaskExportFieldHelper
    {
        string MapField(MapFieldRequest request);

        List<ProjectTaskFieldName> GetFields(string culture = null);
    }
}
