/*
 * Runs external commands with both output streams captured and turns failed runs into exceptions,
 * and pulls fields out of service status text. RunCommand blocks and throws a plain Exception on
 * any nonzero exit; RunCommandAsync maps failures to ApiException status codes and hands stdout to
 * a caller-supplied converter. Parse fills a SystemctlStatus from the Active, Loaded, Main PID and
 * "since" lines, leaving properties null when a pattern is absent.
 */
using System.Diagnostics;
using System.Text.RegularExpressions;
using Storage.Server.Common.Consts;

namespace Storage.Server.Common.Exceptions;

public static class ConsoleExt
{
    public static string RunCommand(this string cmd, string args)
    {
        // UseShellExecute must be false for .NET to allow redirecting the standard streams.
        var psi = new ProcessStartInfo(cmd, args)
        {
            RedirectStandardError = true,
            RedirectStandardOutput = true,
            UseShellExecute = false,
            CreateNoWindow = true
        };

        using var process = new Process
        {
            StartInfo = psi
        };
        process.Start();
        // Stdout and stderr are drained together before WaitForExit, so the child never stalls on a
        // full pipe while this thread waits for it to exit.
        var outputTask = process.StandardOutput.ReadToEndAsync();
        var error = process.StandardError.ReadToEnd();
        var output = outputTask.GetAwaiter().GetResult();
        process.WaitForExit();

        if (process.ExitCode != 0)
        {
            throw new Exception($"Команда {cmd} {args} вернулась с кодом {process.ExitCode}. Stderr: {error}");
        }

        return output;
    }

    public static async Task<TValue> RunCommandAsync<TValue>(this string cmd, string args,
        Func<string, TValue> func)
    {
        var psi = new ProcessStartInfo(cmd, args)
        {
            RedirectStandardError = true,
            RedirectStandardOutput = true,
            UseShellExecute = false,
            CreateNoWindow = true
        };

        using var process = new Process
        {
            StartInfo = psi
        };

        process.Start();
        // Reading stdout starts before stderr is awaited, so both pipes drain at once; stdout is
        // awaited only after the exit-code checks.
        var outputTask = process.StandardOutput.ReadToEndAsync();
        var error = await process.StandardError.ReadToEndAsync();
        await process.WaitForExitAsync();

        if (process.ExitCode != 0)
        {
            if (!string.IsNullOrEmpty(error))
            {
                // A nonzero exit with text on stderr becomes NotFound when the code is 4 and
                // BadRequest for any other code.
                if (process.ExitCode == 4)
                {
                    throw new ApiException(ApiStatusCode.NotFound, 500404,
                        $"Команда {cmd} {args} вернулась с кодом {process.ExitCode}. Stderr: {error}");
                }

                throw new ApiException(ApiStatusCode.BadRequest,
                    $"Команда {cmd} {args} вернулась с кодом {process.ExitCode}. Stderr: {error}");
            }
        }

        var output = await outputTask;
        return func.Invoke(output);
    }

    public static SystemctlStatus Parse(this string statusOutput)
    {
        var status = new SystemctlStatus();

        // The lazy group stops at the first whitespace, so "Active: active (running) since ..."
        // yields just "active".
        var activeMatch = Regex.Match(statusOutput, @"Active:\s+(.+?)\s+", RegexOptions.Multiline);
        if (activeMatch.Success)
        {
            status.ActiveState = activeMatch.Groups[1].Value.Trim();
        }

        // Captures up to the first semicolon, e.g. "Loaded: loaded (x.service; enabled)" gives
        // "loaded (x.service".
        var loadedMatch = Regex.Match(statusOutput, @"Loaded:\s+(.+?);", RegexOptions.Multiline);
        if (loadedMatch.Success)
        {
            status.LoadedState = loadedMatch.Groups[1].Value.Trim();
        }

        var pidMatch = Regex.Match(statusOutput, @"Main PID:\s+(\d+)", RegexOptions.Multiline);
        // MainPid stays null when the line is missing or the digits overflow int.
        if (pidMatch.Success && int.TryParse(pidMatch.Groups[1].Value, out int pid))
        {
            status.MainPid = pid;
        }

        // Matches only running units, so Uptime is null in other states; it holds the start-time
        // text before the first semicolon, not a duration.
        var uptimeMatch = Regex.Match(statusOutput, @"active \(running\) since (.+?);", RegexOptions.Multiline);
        if (uptimeMatch.Success)
        {
            status.Uptime = uptimeMatch.Groups[1].Value.Trim();
        }

        return status;
    }

}

public class SystemctlStatus
{
    public string ActiveState { get; set; }
    public string LoadedState { get; set; }
    /// <summary>
    /// Nullable so that an unreported PID is distinct from 0.
    /// </summary>
    public int? MainPid { get; set; }
    public string Uptime { get; set; }
}
