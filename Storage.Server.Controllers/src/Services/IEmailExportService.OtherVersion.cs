using Storage.Server.Contracts.Models;
using Storage.Server.Contracts.UserTasks;
using Storage.Server.Controllers.Models.Email;

namespace Storage.Server.Controllers.Services
{
  /// <summary>
  /// Принимает задачу экспорта писем пользователя в PST-архив.
  /// </summary>
  public interface IEmailExportService
  {
    UserTask EnqueuePstExport(User currentUser, ExportPstArchiveRequest request);
  }
}
