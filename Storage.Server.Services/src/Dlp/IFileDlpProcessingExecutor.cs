/*
 * Declares one void operation that takes only a CancellationToken.
 */
namespace Storage.Server.Services.Dlp;

public interface IFileDlpProcessingExecutor
{
    void ProcessPending(CancellationToken cancellationToken);
}
