// Stand-in for the outside library Bsa.Msa (not served by any package registry): the scheduled command
// contract that the commands of the project implement (Execute and Dispose).

namespace Bsa.Msa.Common.Services.Commands;

/// <summary>
/// A job run by the command scheduler (see <see cref="CommandScheduler"/>): created from the container with
/// its settings for each run, executed, then disposed.
/// </summary>
public interface ICommand : IDisposable
{
    void Execute();
}
