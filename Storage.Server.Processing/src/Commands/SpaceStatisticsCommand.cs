/*
 * Writes a semicolon-separated storage usage report for all users to a new CSV file. It writes
 * overall size and count totals, then total size per file extension in descending order, then one
 * line per statistic row. The file goes into a statistics folder under the application base
 * directory.
 */
using System.Text;
using Bsa.Msa.Common.Services.Commands;
using Storage.Server.Dal.Core;
using Storage.Server.Common.Extensions;

namespace Storage.Server.Processing.Commands;

public sealed class SpaceStatisticsCommand : ICommand
{
    private readonly IStatisticRepository _statisticRepository;

    public SpaceStatisticsCommand(IStatisticRepository statisticRepository)
    {
        _statisticRepository = statisticRepository;
    }

    #region ICommand metods

    public void Dispose()
    {
    }

    public void Execute()
    {
        var items = _statisticRepository.GetUser(null, null, null);
        StringBuilder sb = new StringBuilder(600000);

        if (items.Any())
        {
            // Totals and per-extension sums are written only when rows exist. With no rows, the
            // file holds just a blank line and the detail header.
            long totalSize = items.Sum(x => x.Size);
            long totalCount = items.Sum(x => x.Count);
            
            sb.AppendLine($"Total Size KB;Total Count;");
            sb.AppendLine($"{totalSize};{totalCount};");
            sb.AppendLine();
            
            // Rows are grouped by the extension derived from the MIME type. For example, two rows
            // of size 10 and 5 with the same extension become one line with 15.
            var files = items.GroupBy(x => x.MimeType.GetExtensionSafe());
            var dt = new Dictionary<string, long>(items.Count);
            foreach (var file in files)
            {
                if (file.Any())
                {
                    dt[file.Key] = file.Sum(x => x.Size);
                }
            }

            var orderedFile = dt.OrderByDescending(x => x.Value);
            sb.AppendLine($"File type;Total Size;");
            foreach (var @group in orderedFile)
            {
                sb.AppendLine($"{group.Key};{group.Value};");
            }
        }

        sb.AppendLine();
        sb.AppendLine($"Size KB;Count;MimeType;OwnerId;");
        foreach (var item in items)
        {
            sb.AppendLine($"{item.Size};{item.Count};{item.MimeType.GetExtensionSafe()};{item.OwnerId};");
        }

        string dir = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "statistics");
        if (!Directory.Exists(dir))
        {
            Directory.CreateDirectory(dir);
        }
        // The file is named by the current UTC tick count, so each run creates a separate file.
        string filePath = Path.Combine(dir, $"{DateTime.UtcNow.Ticks}.csv");
        File.WriteAllText(filePath, sb.ToString(), Encoding.UTF8);
        Console.WriteLine("Create statistics: " + filePath);
    }

    #endregion
}
