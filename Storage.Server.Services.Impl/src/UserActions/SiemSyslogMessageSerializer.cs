/*
 * Writes one syslog message as a single RFC 3164-style line in UTF-8 without a byte-order mark:
 * priority, UTC timestamp, host, tag and text, adding no trailing newline. GetTag keeps at most 32
 * ASCII letters and digits of the app name.
 */
using System;
using System.IO;
using System.Linq;
using System.Text;
using SyslogNet.Client;
using SyslogNet.Client.Serialization;

namespace Storage.Server.Services.Impl.UserActions;

/// <summary>
///     Сериализует syslog-сообщения в RFC 3164 без BOM в начале UTF-8.
/// </summary>
public sealed class SiemSyslogMessageSerializer : ISyslogMessageSerializer
{
    private const int MaxTagLength = 32;
    private static readonly UTF8Encoding Utf8WithoutBom = new(false);

    public void Serialize(SyslogMessage message, Stream stream)
    {
        ArgumentNullException.ThrowIfNull(message);
        ArgumentNullException.ThrowIfNull(stream);

        // E.g. facility LocalUse0 (16) with Informational (6) gives 16*8+6 = 134.
        var priority = ((int)message.Facility * 8) + (int)message.Severity;
        var date = (message.DateTimeOffset ?? DateTimeOffset.UtcNow).UtcDateTime;
        var hostName = string.IsNullOrWhiteSpace(message.HostName) ? "-" : message.HostName.Replace(' ', '-');
        var tag = GetTag(message.AppName);
        // The day is right-aligned to width two, so day 5 prints as a space and 5; the invariant
        // culture keeps English month abbreviations.
        var line = FormattableString.Invariant(
            $"<{priority}>{date:MMM} {date.Day,2} {date:HH:mm:ss} {hostName} {tag}: {message.Message}");
        var bytes = Utf8WithoutBom.GetBytes(line);

        stream.Write(bytes, 0, bytes.Length);
    }

    private static string GetTag(string? appName)
    {
        var tag = new string(
            (appName ?? string.Empty)
            .Where(c => c is >= '0' and <= '9' or >= 'A' and <= 'Z' or >= 'a' and <= 'z')
            .Take(MaxTagLength)
            .ToArray());

        // An app name with no ASCII letters or digits gives the placeholder dash.
        return tag.Length == 0 ? "-" : tag;
    }
}
