namespace Storage.Server.Services.Impl.SystemMonitoring;

/// <summary>
/// Runs a command-line tool and returns what it wrote to standard output.
/// </summary>
public interface IProcessRunner
{
    /// <summary>
    /// Runs <paramref name="fileName"/> with the arguments; null when the tool is missing, fails to start or
    /// does not finish within <paramref name="timeout"/>.
    /// </summary>
    Task<string?> RunAsync(string fileName, IReadOnlyCollection<string> arguments, TimeSpan timeout, CancellationToken cancellationToken = default);
}
