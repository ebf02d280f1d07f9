/*
 * Declares helpers for exporting project tasks: mapping one field request to a string, picking the
 * field names an export request needs, and ordering task models.
 */
namespace Storage.Server.Services.Impl.Projects
{
    public interface IProjectTaskExportFieldHelper
    {
        string MapField(MapFieldRequest request);

        System.Collections.Generic.List<Storage.Server.Contracts.Projects.ProjectTaskFieldName> GetFields(Storage.Server.Contracts.Projects.ExportProjectTasksRequest request);

        /// <summary>
        /// Takes any enumerable of task models and returns them as a List.
        /// </summary>
        System.Collections.Generic.List<Storage.Server.Services.Projects.Entities.ProjectTaskModel> SortAndOrderItems(System.Collections.Generic.IEnumerable<Storage.Server.Services.Projects.Entities.ProjectTaskModel> items);
    }
}
