using System.Diagnostics;
using System.Runtime.CompilerServices;

namespace Storage.Server.Tests.Jobs;

/// <summary>Runs a stand-in server of stubs/ (built on first use) on a given address and waits until it answers.</summary>
public static class StandInProcess
{
    public static Process Start(string project, string url, string probePath)
    {
        // The path comes from the compile-time path of this file (SourceFile), so stubs/ is two
        // folders above this file's folder.
        var folder = Path.GetFullPath(Path.Combine(Path.GetDirectoryName(SourceFile())!, "..", "..", "stubs", project));
        var start = new ProcessStartInfo("dotnet") { UseShellExecute = false, RedirectStandardOutput = true, RedirectStandardError = true };
        foreach (var argument in new[] { "run", "--project", folder, "-c", "Release", "--no-launch-profile",
                     "--artifacts-path", Path.Combine(AppContext.BaseDirectory, project + "-stand-in"), "--", "--Urls", url })
        {
            start.ArgumentList.Add(argument);
        }
        var process = Process.Start(start)!;
        // Reading the redirected streams keeps the child from stalling once a full pipe is left
        // unread; the lines are dropped.
        process.OutputDataReceived += (_, _) => { };
        process.ErrorDataReceived += (_, _) => { };
        process.BeginOutputReadLine();
        process.BeginErrorReadLine();

        // At most 240 polls of 500 ms, about two minutes, ending early if the process exits.
        for (var i = 0; i < 240; i++)
        {
            if (Answers(url + probePath))
            {
                return process;
            }
            if (process.HasExited)
            {
                break;
            }
            Thread.Sleep(500);
        }
        throw new InvalidOperationException("The stand-in " + project + " did not answer on " + url);
    }

    /// <summary>An address on this machine whose port nothing listens on now, for a stand-in of a test's own.</summary>
    public static string FreeUrl()
    {
        // Port 0 lets the system choose a free port.
        var listener = new System.Net.Sockets.TcpListener(System.Net.IPAddress.Loopback, 0);
        listener.Start();
        var url = "http://127.0.0.1:" + ((System.Net.IPEndPoint)listener.LocalEndpoint).Port;
        listener.Stop();
        return url;
    }

    public static bool Answers(string url)
    {
        using var http = new HttpClient();
        try
        {
            // Any answer counts, whatever its status code; only a failed request gives false.
            http.GetAsync(url).GetAwaiter().GetResult();
            return true;
        }
        catch (HttpRequestException)
        {
            return false;
        }
    }

    private static string SourceFile([CallerFilePath] string path = "") => path;
}
