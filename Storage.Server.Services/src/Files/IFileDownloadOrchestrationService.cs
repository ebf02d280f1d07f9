using System.Threading;
using System.Threading.Tasks;
using Storage.Server.Contracts.Models;
using Storage.Server.Dal.Files.Entities;

namespace Storage.Server.Services.Files
{
    /// <summary>
    /// Applies server-side checks required before a file is disclosed through a download-like action,
    /// including preview. Actions that only mutate a file must not call this contract only because the
    /// user can already download the file.
    /// </summary>
    public interface IFileDownloadOrchestrationService
    {
        /// <summary>
        /// Returns a plain Task, so a refused download can reach the caller only as an exception.
        /// The exception must not be swallowed.
        /// </summary>
        Task EnsureFileDownloadAllowedAsync(FileEntity fileInfo, User currentUser, CancellationToken cancellationToken);
    }
}
