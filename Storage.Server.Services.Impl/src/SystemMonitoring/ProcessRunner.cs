using System.ComponentModel;
using System.Diagnostics;

namespace Storage.Server.Services.Impl.SystemMonitoring;

/// <inheritdoc />
public sealed class ProcessRunner : IProcessRunner
{
    public async Task<string?> RunAsync(string fileName, IReadOnlyCollection<string> arguments, TimeSpan timeout, CancellationToken cancellationToken = default)
    {
        var startInfo = new ProcessStartInfo
        {
            FileName = fileName,
            RedirectStandardOutput = true,
            RedirectStandardError = true,
            UseShellExecute = false,
            CreateNoWindow = true
        };

        // ArgumentList passes each argument as is, with no quoting or splitting.
        foreach (var argument in arguments)
            startInfo.ArgumentList.Add(argument);

        // Фиксированная локаль и отключенный пейджер делают разбор вывода детерминированным.
        startInfo.Environment["LC_ALL"] = "C";
        // An empty pager value keeps systemd tools from paging output.
        startInfo.Environment["SYSTEMD_PAGER"] = string.Empty;

        using var process = new Process { StartInfo = startInfo };

        try
        {
            // Null means the tool could not run; callers treat it the same as a timeout.
            if (!process.Start())
                return null;
        }
        catch (Win32Exception)
        {
            // Инструмент отсутствует в системе — сбор соответствующей области пропускается.
            return null;
        }

        // The linked source fires on either the caller's token or the timeout, and the check below
        // tells them apart.
        using var timeoutSource = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken);
        timeoutSource.CancelAfter(timeout);

        // Потоки вывода читаются параллельно с ожиданием завершения: иначе переполнение буфера пайпа
        // приостановило бы процесс до истечения таймаута.
        var outputTask = process.StandardOutput.ReadToEndAsync();
        var errorTask = process.StandardError.ReadToEndAsync();

        try
        {
            await process.WaitForExitAsync(timeoutSource.Token).ConfigureAwait(false);
        }
        catch (OperationCanceledException)
        {
            // The whole process tree is killed so child processes do not outlive a timed-out run.
            TryKill(process);

            // Внешняя отмена пробрасывается, а истечение таймаута обрабатывается как пустой сбор.
            if (cancellationToken.IsCancellationRequested)
                throw;

            return null;
        }

        // Stderr is drained but discarded; only stdout is returned, and a nonzero exit code still
        // returns output.
        await errorTask.ConfigureAwait(false);

        return await outputTask.ConfigureAwait(false);
    }

    private static void TryKill(Process process)
    {
        try
        {
            // The process may exit between the check and Kill; the resulting
            // InvalidOperationException is ignored.
            if (!process.HasExited)
                process.Kill(entireProcessTree: true);
        }
        catch (InvalidOperationException)
        {
        }
    }
}
