using System.Text;

namespace Storage.Server.Services.Impl.SystemMonitoring;

/// <summary>
/// Разбирает таблицу смонтированных файловых систем <c>/proc/self/mountinfo</c>.
/// </summary>
public static class MountInfoParser
{
    /// <summary>
    /// Псевдо-файловые системы и файловые системы виртуального окружения (<c>/proc</c>, <c>/sys</c>,
    /// данные контейнера), исключаемые из выборки точек монтирования.
    /// </summary>
    private static readonly HashSet<string> PseudoFileSystems = new(StringComparer.OrdinalIgnoreCase)
    {
        "proc", "sysfs", "devtmpfs", "devpts", "tmpfs", "ramfs", "cgroup", "cgroup2", "pstore",
        "bpf", "tracefs", "debugfs", "securityfs", "configfs", "fusectl", "mqueue", "hugetlbfs",
        "autofs", "binfmt_misc", "rpc_pipefs", "nsfs", "squashfs", "efivarfs", "selinuxfs",
        "fuse.gvfsd-fuse", "fuse.portal", "fuse.lxcfs", "overlay", "nfsd", "rootfs"
    };

    public static List<MountEntry> Parse(string content)
    {
        var result = new List<MountEntry>();

        // Одна файловая система может быть смонтирована несколько раз (bind-монтирования,
        // монтирования подкаталогов томов в контейнере): засчитывается первый вход в таблице.
        var seenDevices = new HashSet<string>(StringComparer.Ordinal);

        // Null content yields an empty list; the trailing carriage return is trimmed so CRLF input
        // parses the same as LF.
        foreach (var line in (content ?? string.Empty).Split('\n'))
        {
            var entry = ParseLine(line.TrimEnd('\r'));
            if (entry is null)
                continue;

            // Корневая точка монтирования «/» включается безусловно, независимо от типа
            // файловой системы и повторов устройства.
            bool isResourceCheckMount = entry.MountPoint == "/";
            // The root mount bypasses both the pseudo-filesystem filter and the duplicate-device
            // filter, so "/" on overlay is still reported.
            if (!isResourceCheckMount && PseudoFileSystems.Contains(entry.FileSystem))
                continue;

            // Add returns false for a repeated device, so only the first mount of each device is
            // kept.
            if (!isResourceCheckMount && !seenDevices.Add(entry.Device))
                continue;

            // Records the root's device as well, so a later bind mount of the same device is
            // dropped.
            seenDevices.Add(entry.Device);
            result.Add(entry);
        }

        return result;
    }

    /// <summary>
    /// Строка <c>mountinfo</c>: <c>36 35 98:0 /mnt1 /mnt/parent rw,noatime - ext3 /dev/root rw,data=ordered</c>.
    /// Разделитель <c>-</c>, после которого идут тип и источник, — единственный фиксированный якорь.
    /// </summary>
    private static MountEntry? ParseLine(string line)
    {
        // Repeated spaces are collapsed, so field positions stay stable.
        var parts = line.Split(' ', StringSplitOptions.RemoveEmptyEntries);
        int separatorIndex = Array.IndexOf(parts, "-");
        // The separator must come after at least the six fixed leading fields, and two tokens must
        // follow it for type and source; anything else is treated as malformed and skipped.
        if (parts.Length < 5 || separatorIndex < 6 || separatorIndex + 2 >= parts.Length)
            return null;

        // Field 4 is the mount point; in the sample line that is "/mnt/parent", and the source
        // after ext3 is "/dev/root".
        return new MountEntry
        {
            MountPoint = Unescape(parts[4]),
            FileSystem = parts[separatorIndex + 1],
            Device = Unescape(parts[separatorIndex + 2])
        };
    }

    /// <summary>
    /// Раскодирует восьмеричные последовательности вида <c>\040</c>, которыми в таблице
    /// кодируются пробелы и другие спецсимволы в путях и источниках.
    /// </summary>
    private static string Unescape(string value)
    {
        // Most entries contain no backslash, so they are returned as is without building a new
        // string.
        if (!value.Contains('\\', StringComparison.Ordinal))
            return value;

        var result = new StringBuilder(value.Length);

        for (int i = 0; i < value.Length; i++)
        {
            // A backslash not followed by three octal digits is copied literally.
            if (value[i] == '\\' && IsOctal(value, i + 1))
            {
                // The three digits are read as base 8, so "\040" becomes 32, a space; i then skips
                // past the digits.
                result.Append((char)Convert.ToInt32(value.Substring(i + 1, 3), 8));
                i += 3;
            }
            else
            {
                result.Append(value[i]);
            }
        }

        return result.ToString();
    }

    private static bool IsOctal(string value, int start)
    {
        // Guards against a backslash near the end of the string, such as "a\04".
        if (start + 3 > value.Length)
            return false;

        for (int i = start; i < start + 3; i++)
        {
            if (value[i] < '0' || value[i] > '7')
                return false;
        }

        return true;
    }

    public sealed class MountEntry
    {
        public required string MountPoint { get; init; }

        public required string Device { get; init; }

        public required string FileSystem { get; init; }
    }
}
