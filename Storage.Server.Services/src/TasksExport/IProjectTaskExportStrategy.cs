/*
 * Declares one export format: Export writes tasks for a request, base url and time zone into a
 * Stream, and GetFileName and GetMimeType describe the file produced.
 */
using System.Collections.Generic;
using System.IO;
using Storage.Server.Contracts.Entities.Calendar;
using Storage.Server.Contracts.Projects;
using Storage.Server.Services.Projects.Entities;

namespace Storage.Server.Services.TasksExport
{
    public interface IProjectTaskExportStrategy
    {
        Stream Export(IEnumerable<ProjectTaskModel> items, ExportProjectTasksRequest request, string url, CalendarTimeZone timezone);
        string GetFileName();
        string GetMimeType();
    }
}
