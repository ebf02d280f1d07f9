using Storage.Server.Contracts.Messages;
using Storage.Server.Services.Projects.Entities;

namespace Storage.Server.Services.Projects;

/// <summary>
/// Renders a project task as a Word document or, through the conversion service, as a PDF.
/// </summary>
public interface IProjectExportService
{
    /// <summary>
    /// The task as a PDF; the Word stream is returned when the conversion gives nothing.
    /// </summary>
    ExportResult ExportPdf(ExportProjectTaskToPdfMessage message);

    /// <summary>
    /// The task as a Word document.
    /// </summary>
    ExportResult ExportToWord(ExportProjectTaskToPdfMessage message);
}
