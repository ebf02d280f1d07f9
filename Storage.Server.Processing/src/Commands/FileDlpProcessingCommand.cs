/*
 * Processes pending DLP work through the executor on each execution. It passes
 * CancellationToken.None, so the run cannot be cancelled from this command.
 */
using System.Threading;
using Bsa.Msa.Common.Services.Commands;
using Storage.Server.Services.Dlp;

namespace Storage.Server.Processing.Commands
{
    public sealed class FileDlpProcessingCommand : ICommand
    {
        private readonly IFileDlpProcessingExecutor _executor;

        public FileDlpProcessingCommand(IFileDlpProcessingExecutor executor)
        {
            _executor = executor;
        }

        public void Execute()
        {
            _executor.ProcessPending(CancellationToken.None);
        }

        public void Dispose()
        {
        }
    }
}
