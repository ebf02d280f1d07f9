using System.Diagnostics;
using MimeKit;
using Storage.Server.Services.Emails;
using Storage.Server.Services.Emails.Entities;

namespace Storage.Server.Services.Impl.Emails;

/// <summary>
/// Reads an Outlook PST archive with Debian's readpst (package pst-utils): the stream goes to a temporary file,
/// readpst writes each e-mail of it as an RFC 822 file into a temporary folder, and each is loaded whole with
/// MimeKit. readpst writes the header "Status: RO" into a message that was read. The temporary files are removed.
/// </summary>
public sealed class PstArchiveService : IPstArchiveService
{
    /// <inheritdoc />
    public IEnumerable<PstMessage> ExtractMessages(Stream stream)
    {
        var archivePath = Path.GetTempFileName();
        var outputDirectory = Directory.CreateTempSubdirectory("pst-").FullName;
        try
        {
            using (var archive = File.Create(archivePath))
                stream.CopyTo(archive);

            // -e: one RFC 822 file (.eml) per message, in folders named as in the archive; -t e: e-mails only;
            // -j 0: no parallel jobs (with them readpst 0.6.76 dropped a message of a folder now and then); -q: errors
            // only; -o: the output folder.
            var startInfo = new ProcessStartInfo("readpst")
            {
                RedirectStandardOutput = true, RedirectStandardError = true, UseShellExecute = false
            };
            foreach (var argument in new[] { "-e", "-t", "e", "-j", "0", "-q", "-o", outputDirectory, archivePath })
                startInfo.ArgumentList.Add(argument);

            // readpst tells a file it cannot open ("Error opening File") on its output, other errors on its error stream.
            using var process = Process.Start(startInfo)!;
            var output = process.StandardOutput.ReadToEndAsync();
            var error = process.StandardError.ReadToEnd();
            process.WaitForExit();
            if (process.ExitCode != 0)
                throw new InvalidOperationException($"readpst failed ({process.ExitCode}): {(output.Result + error).Trim()}");

            return Directory.EnumerateFiles(outputDirectory, "*.eml", SearchOption.AllDirectories)
                .Select(path =>
                {
                    var message = MimeMessage.Load(path);
                    return new PstMessage(message, message.Headers[HeaderId.Status]?.Contains('R') == true);
                })
                .ToList();
        }
        finally
        {
            File.Delete(archivePath);
            Directory.Delete(outputDirectory, true);
        }
    }
}
