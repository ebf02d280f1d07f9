/*
 * Declares picking an export strategy by a format string.
 */
namespace Storage.Server.Services.TasksExport
{
    public interface IProjectTaskExportStrategyFactory
    {
        IProjectTaskExportStrategy Get(string format);
    }
}
