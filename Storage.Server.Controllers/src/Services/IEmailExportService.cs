/*
 * Contract that enqueues a PST archive export for a user and returns a UserTask.
 */
using Storage.Server.Contracts.Models;
using Storage.Server.Contracts.UserTasks;
using Storage.Server.Controllers.Models.Email;

namespace Storage.Server.Controllers.Services
{
    public interface IEmailExportService
    {
        UserTask EnqueuePstExport(User currentUser, ExportPstArchiveRequest request);
    }
}
