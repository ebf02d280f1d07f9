using Storage.Server.Services.SystemMonitoring.Entities;
using System.Globalization;

namespace Storage.Server.Services.Impl.SystemMonitoring;

/// <summary>
/// Разбирает данные обхода каталога <c>/proc</c> (<c>/proc/[pid]/cmdline</c>,
/// <c>/proc/[pid]/stat</c>, <c>/proc/stat</c>) и сопоставляет запущенные процессы
/// с перечнем сборок приложения.
/// </summary>
public static class ProcessTableParser
{
    /// <summary>
    /// Тактовая частота системного таймера ядра Linux, USER_HZ.
    /// </summary>
    private const int ClockTicksPerSecond = 100;

    /// <summary>
    /// Разбирает содержимое <c>/proc/[pid]/cmdline</c>: аргументы разделены байтами NUL.
    /// </summary>
    public static IReadOnlyList<string> SplitCmdline(string? raw)
    {
        if (string.IsNullOrEmpty(raw))
            return Array.Empty<string>();

        // Empty arguments are dropped, including the one after the trailing NUL.
        return raw.Split('\0', StringSplitOptions.RemoveEmptyEntries);
    }

    /// <summary>
    /// Разбирает состояние и время запуска процесса из <c>/proc/[pid]/stat</c>.
    /// </summary>
    /// <remarks>
    /// Файл stat: <c>pid (comm) state ppid …</c>, где <c>comm</c> — имя в круглых скобках и может содержать
    /// пробелы, поэтому разбор идет не по сплошному split, а от последней закрывающей скобки.
    /// Поле state (3-е поле файла) — первый токен после скобки; starttime (22-е поле файла) —
    /// 20-й токен после скобки. Время запуска — в тактах таймера от старта системы.
    /// </remarks>
    public static bool TryParseStat(string? stat, out char state, out long startTicks)
    {
        state = '\0';
        startTicks = 0;

        if (string.IsNullOrEmpty(stat))
            return false;

        int lastBracket = stat.LastIndexOf(')');
        if (lastBracket < 0)
            return false;

        // Splitting after the last ')' keeps a comm like "(a b)" or "(x)y)" from shifting the
        // fields.
        string[] tokens = stat[(lastBracket + 1)..].Split(' ', StringSplitOptions.RemoveEmptyEntries);

        // После закрывающей скобки: state, ppid, pgrp, session, tty_nr, tpgid, flags,
        // minflt, cminflt, majflt, cmajflt, utime, stime, cutime, cstime, priority,
        // nice, num_threads, itrealvalue, starttime — всего 20 токенов до starttime включительно.
        if (tokens.Length < 20 || tokens[0].Length != 1)
            return false;

        // starttime is tokens[19], the 22nd field of the file counted from pid.
        if (!long.TryParse(tokens[19], NumberStyles.Integer, CultureInfo.InvariantCulture, out startTicks))
            return false;

        state = tokens[0][0];

        return true;
    }

    /// <summary>
    /// Извлекает точку запуска ядра (секунды Unix-времени) из <c>/proc/stat</c> (<c>btime</c>).
    /// </summary>
    public static long? ParseBootTime(string? procStat)
    {
        foreach (var rawLine in (procStat ?? string.Empty).Split('\n'))
        {
            // Only a line starting with "btime " counts; the first such line decides, and an
            // unparsable value gives null without looking further.
            if (!rawLine.StartsWith("btime ", StringComparison.Ordinal))
                continue;

            if (long.TryParse(rawLine.AsSpan(6).Trim(), NumberStyles.Integer, CultureInfo.InvariantCulture, out var bootTime))
                return bootTime;

            return null;
        }

        return null;
    }

    /// <summary>
    /// Переводит время запуска процесса, выраженное тактами таймера от старта системы, в момент UTC
    /// по точке запуска ядра; возвращает пустое значение, когда точка запуска неизвестна.
    /// </summary>
    public static DateTime? GetStartUtc(long? bootTimeSeconds, long startTicks)
    {
        if (bootTimeSeconds is null)
            return null;

        // Ticks are divided by 100 with integer division, so sub-second precision is lost: boot
        // 1000 and 12345 ticks give Unix second 1123.
        return DateTimeOffset.FromUnixTimeSeconds(bootTimeSeconds.Value + startTicks / ClockTicksPerSecond)
            .UtcDateTime;
    }

    /// <summary>
    /// Сопоставляет запущенные процессы с перечнем сборок приложения по аргументам командной строки:
    /// процессы, путь к исполняемой или управляющей сборке которых совпадает со сборкой из перечня.
    /// </summary>
    public static IReadOnlyDictionary<string, SystemctlShowParser.UnitProperties> Match(
        IEnumerable<ProcessInfo> processes, IEnumerable<string> assemblies)
    {
        var result = new Dictionary<string, SystemctlShowParser.UnitProperties>(StringComparer.Ordinal);

        // Перечень сборок без повторов: при нескольких процессах с одинаковой сборкой учитывается
        // процесс с наименьшим идентификатором PID.
        var knownAssemblies = assemblies.Distinct(StringComparer.Ordinal).ToList();

        // Ordering by PID makes the lowest PID win when several processes run the same assembly;
        // zombie processes are ignored.
        foreach (var process in processes.Where(x => !x.IsZombie).OrderBy(x => x.Pid))
        {
            // Путь к сборке определяется по первому аргументу с расширением «dll».
            var assemblyArg = process.Args.FirstOrDefault(x => x.EndsWith(".dll", StringComparison.OrdinalIgnoreCase));
            if (assemblyArg is null)
                continue;

            // Backslashes are normalised so Windows-style paths still match by suffix.
            string normalized = assemblyArg.Replace('\\', '/');

            // Выбирается еще не сопоставленная сборка из перечня, совпадающая с путем
            // целиком или с его окончанием.
            string? assembly = knownAssemblies.FirstOrDefault(x =>
                !result.ContainsKey(x)
                && (normalized.Equals(x, StringComparison.Ordinal)
                    || normalized.EndsWith("/" + x, StringComparison.Ordinal)));

            if (assembly is null)
                continue;

            result[assembly] = new SystemctlShowParser.UnitProperties
            {
                Unit = "process:" + assembly,
                IsLoaded = true,
                State = SystemServiceState.Active,
                SubState = "running",
                Since = process.StartUtc,
                MainPid = process.Pid
            };
        }

        return result;
    }

    public sealed class ProcessInfo
    {
        public required int Pid { get; init; }

        public required IReadOnlyList<string> Args { get; init; }

        public required DateTime? StartUtc { get; init; }

        public required bool IsZombie { get; init; }
    }
}
