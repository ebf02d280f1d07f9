/*
 * Declares exporting the user actions an ExportUserActionsMessage describes.
 */
using Storage.Server.Contracts.Messages;

namespace Storage.Server.Services.UserActions
{
    public interface ISiemExportService
    {
        void Export(ExportUserActionsMessage request);
    }
}
