/*
 * Turns os-release text into a case-insensitive key/value map. Parse then reads ID, ID_LIKE,
 * PRETTY_NAME, NAME and VERSION_ID from that map to build the OS info. GetFamily matches on ID
 * first, by exact value or prefix, and falls back to substring checks on ID_LIKE only when ID
 * matches nothing.
 */
using Storage.Server.Services.SystemMonitoring.Entities;

namespace Storage.Server.Services.Impl.SystemMonitoring;

/// <summary>
/// Разбирает файл <c>/etc/os-release</c> (стандарт systemd <c>os-release(5)</c>)
/// и определяет семейство ОС для подбора специфичных команд сбора данных.
/// </summary>
public static class OsReleaseParser
{
    public static Dictionary<string, string> ParseValues(string? content)
    {
        var result = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);

        if (string.IsNullOrEmpty(content))
            return result;

        foreach (var rawLine in content.Split('\n'))
        {
            string line = rawLine.Trim();
            int separatorIndex = line.IndexOf('=', StringComparison.Ordinal);

            // Skips blank lines, comments, lines with no '=' and lines that start with '=',
            // because those would give an empty key. Only the first '=' splits the line, so any
            // later '=' stays in the value.
            if (line.Length == 0 || line[0] == '#' || separatorIndex <= 0)
                continue;

            // Trim strips any run of double or single quotes from both ends, so
            // PRETTY_NAME="Ubuntu 22.04 LTS" gives Ubuntu 22.04 LTS. Escapes inside the value are
            // kept as written, and a repeated key overwrites the earlier one.
            string value = line[(separatorIndex + 1)..].Trim().Trim('"', '\'');
            result[line[..separatorIndex].Trim()] = value;
        }

        return result;
    }

    public static SystemOsFamily GetFamily(string? id, string? idLike)
    {
        string os = (id ?? string.Empty).ToLowerInvariant();

        if (os.StartsWith("astra", StringComparison.Ordinal))
            return SystemOsFamily.Astra;

        if (os.StartsWith("alt", StringComparison.Ordinal))
            return SystemOsFamily.Alt;

        if (os is "redos" or "red-os")
            return SystemOsFamily.RedOs;

        if (os == "ubuntu")
            return SystemOsFamily.Ubuntu;

        if (os == "debian")
            return SystemOsFamily.Debian;

        // Неизвестные дистрибутивы определяются по идентификаторам родительских семейств из ID_LIKE.
        string like = (idLike ?? string.Empty).ToLowerInvariant();

        // ID_LIKE can name several parents, so the order of these checks decides the result:
        // ID=linuxmint with ID_LIKE="ubuntu debian" gives Ubuntu, not Debian.
        if (like.Contains("ubuntu", StringComparison.Ordinal))
            return SystemOsFamily.Ubuntu;

        if (like.Contains("debian", StringComparison.Ordinal))
            return SystemOsFamily.Debian;

        if (like.Contains("altlinux", StringComparison.Ordinal))
            return SystemOsFamily.Alt;

        if (like.Contains("rhel", StringComparison.Ordinal) || like.Contains("fedora", StringComparison.Ordinal))
            return SystemOsFamily.RedOs;

        return SystemOsFamily.Unknown;
    }

    public static SystemOsInfo Parse(string? content)
    {
        var values = ParseValues(content);

        values.TryGetValue("ID", out var id);
        values.TryGetValue("ID_LIKE", out var idLike);
        values.TryGetValue("PRETTY_NAME", out var prettyName);
        values.TryGetValue("NAME", out var name);
        values.TryGetValue("VERSION_ID", out var version);

        // A missing key leaves its variable null. The name falls back to NAME when PRETTY_NAME is
        // absent or empty, and Version stays null when VERSION_ID is missing.
        return new SystemOsInfo
        {
            Family = GetFamily(id, idLike),
            Name = string.IsNullOrEmpty(prettyName) ? name : prettyName,
            Version = version
        };
    }
}
