// Stand-in for the repository that reads the earlier server's database (users, groups, folders, files,
// rights, mail, calendars) for the export into this server. That database and its schema cannot be had
// here, so this stand-in reads the same data from JSON files in the folder set in
// "CommunityServer:DataFolder"; without that setting (or without a file) there is nothing to export and
// every list comes back empty.
using System.Text.Json;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.Logging;
using Storage.Server.Dal.Import;
using Storage.Server.Dal.Import.Entities;

namespace Storage.Server.Dal.Export.CommunityServer;

/// <summary>
/// Reads the earlier server's data from JSON files of the folder "CommunityServer:DataFolder":
/// users.json, roles.json, userroles.json, folders.json, files.json, filerights.json, emails.json and
/// events.json hold lists of the export entities; calendars.json a list of <see cref="ExportCalendar"/>;
/// favorites.json maps a user id to {"1": [folder ids], "2": [file ids]}; emailmessages.json maps a user
/// id to that user's messages (each may carry the "Md5" of its content); sharedcalendars.json maps a user id to the ids of calendars shared with
/// the user. Files are read on each call.
/// </summary>
public sealed class CommunityServerRepository : ICommunityServerRepository
{
    /// <summary> Setting that holds the folder of the earlier server's data. </summary>
    public const string DataFolderSetting = "CommunityServer:DataFolder";

    /// <summary> Mail messages handed out per call of <see cref="GetEmailMessageInfo"/>. </summary>
    public const int EmailMessagePageSize = 1000;

    private static readonly JsonSerializerOptions JsonOptions = new() { PropertyNameCaseInsensitive = true };

    private readonly string _dataFolder;
    private readonly ILogger _logger;

    public CommunityServerRepository(IConfiguration configuration, ILoggerFactory loggerFactory)
    {
        _dataFolder = configuration?[DataFolderSetting];
        _logger = loggerFactory.CreateLogger<CommunityServerRepository>();
    }

    public List<ExportUserInfo> GetUserInfoAll()
    {
        return Read<List<ExportUserInfo>>("users.json") ?? new List<ExportUserInfo>();
    }

    public List<ExportUserInfo> GetUserInfoByUser(string userId)
    {
        return GetUserInfoAll().Where(x => x.ExternalId == userId).Take(1).ToList();
    }

    /// <summary>
    /// The built-in groups (<see cref="ExportedRoleConstants"/>, as those very instances) and then the groups
    /// of roles.json; a row of roles.json with a built-in group's id is taken as that group.
    /// </summary>
    public List<ExportedRole> GetAllRoles()
    {
        var roles = new List<ExportedRole>(ExportedRoleConstants.All);
        var builtInIds = roles.Select(x => x.Id).ToHashSet();
        roles.AddRange((Read<List<ExportedRole>>("roles.json") ?? new List<ExportedRole>())
            .Where(x => !builtInIds.Contains(x.Id)));
        return roles;
    }

    public List<ExportedUserRole> GetUserRoles(string userId)
    {
        return (Read<List<ExportedUserRole>>("userroles.json") ?? new List<ExportedUserRole>())
            .Where(x => x.UserId == userId)
            .ToList();
    }

    public List<ExportFolderInfo> GetAllFolders()
    {
        return Read<List<ExportFolderInfo>>("folders.json") ?? new List<ExportFolderInfo>();
    }

    public List<ExportFolderInfo> GetFolderByIds(ICollection<long> ids)
    {
        if (ids == null || ids.Count == 0)
        {
            return new List<ExportFolderInfo>();
        }

        return GetAllFolders().Where(x => ids.Contains(x.Id)).ToList();
    }

    public List<ExportFolderInfo> GetChildrenFolders(long parentId)
    {
        return GetAllFolders().Where(x => x.ParentId == parentId).ToList();
    }

    public List<ExportFileInfo> GetFileInfoAll()
    {
        return Read<List<ExportFileInfo>>("files.json") ?? new List<ExportFileInfo>();
    }

    public List<long> GetFavorites(string userId, int entryType)
    {
        var favorites = Read<Dictionary<string, Dictionary<string, List<long>>>>("favorites.json");
        if (userId != null && favorites != null && favorites.TryGetValue(userId, out var byType)
            && byType != null && byType.TryGetValue(entryType.ToString(System.Globalization.CultureInfo.InvariantCulture), out var ids)
            && ids != null)
        {
            return ids;
        }

        return new List<long>();
    }

    public List<ExportedFileRight> GetFileRights(string subject, int entryType)
    {
        return ReadFileRights().Where(x => x.Subject == subject && x.EntityType == entryType).ToList();
    }

    public List<ExportedFileRight> GetFileRights(long entryId, int entryType)
    {
        return ReadFileRights().Where(x => x.EntityId == entryId && x.EntityType == entryType).ToList();
    }

    public List<ExportEmail> GetEmail(string userId)
    {
        return (Read<List<ExportEmail>>("emails.json") ?? new List<ExportEmail>())
            .Where(x => x.UserId == userId)
            .ToList();
    }

    public List<ExportEmailMessageInfo> GetEmailMessageInfo(string userId, int lastId = 0)
    {
        var messages = Read<Dictionary<string, List<ExportEmailMessageInfo>>>("emailmessages.json");
        if (userId == null || messages == null || !messages.TryGetValue(userId, out var userMessages) || userMessages == null)
        {
            return new List<ExportEmailMessageInfo>();
        }

        return userMessages.Where(x => x.Id > lastId)
            .OrderBy(x => x.Id)
            .Take(EmailMessagePageSize)
            .ToList();
    }

    public ExportEmailMessageInfo GetEmailMessageInfo(string email, string uid, string md5)
    {
        var userIds = (Read<List<ExportEmail>>("emails.json") ?? new List<ExportEmail>())
            .Where(x => email != null && string.Equals(x.Address, email, StringComparison.OrdinalIgnoreCase))
            .Select(x => x.UserId)
            .ToHashSet();
        var messages = Read<Dictionary<string, List<StoredEmailMessage>>>("emailmessages.json");
        if (userIds.Count == 0 || messages == null)
        {
            return null;
        }

        var message = messages.Where(x => userIds.Contains(x.Key) && x.Value != null)
            .SelectMany(x => x.Value)
            .FirstOrDefault(x => x.Uidl == uid && (string.IsNullOrEmpty(x.Md5) || x.Md5 == md5));
        return message == null
            ? null
            : new ExportEmailMessageInfo
            {
                Id = message.Id,
                Unread = message.Unread,
                Importance = message.Importance,
                IsRemoved = message.IsRemoved,
                Uidl = message.Uidl
            };
    }

    public List<ExportCalendar> GetCalendars(string userId)
    {
        return (Read<List<ExportCalendar>>("calendars.json") ?? new List<ExportCalendar>())
            .Where(x => x.OwnerId == userId)
            .ToList();
    }

    public List<int> GetSharedCalendars(string userId)
    {
        var shared = Read<Dictionary<string, List<int>>>("sharedcalendars.json");
        if (userId != null && shared != null && shared.TryGetValue(userId, out var ids) && ids != null)
        {
            return ids;
        }

        return new List<int>();
    }

    public List<ExportEvent> GetEvents(int calendarId)
    {
        return (Read<List<ExportEvent>>("events.json") ?? new List<ExportEvent>())
            .Where(x => x.CalendarId == calendarId)
            .ToList();
    }

    /// <summary>
    /// A message of emailmessages.json with the MD5 of its content, by which the import matches it.
    /// </summary>
    private sealed class StoredEmailMessage
    {
        public int Id { get; set; }
        public int Unread { get; set; }
        public int Importance { get; set; }
        public int IsRemoved { get; set; }
        public string Uidl { get; set; }
        public string Md5 { get; set; }
    }

    private List<ExportedFileRight> ReadFileRights()
    {
        return Read<List<ExportedFileRight>>("filerights.json") ?? new List<ExportedFileRight>();
    }

    /// <summary>
    /// The content of one file of the data folder, or null when no folder is set or the file is missing.
    /// </summary>
    private T Read<T>(string fileName) where T : class
    {
        if (string.IsNullOrEmpty(_dataFolder))
        {
            _logger.LogWarning("{Setting} is not set: the earlier server has no data to export ({FileName})",
                DataFolderSetting, fileName);
            return null;
        }

        var path = Path.Combine(_dataFolder, fileName);
        if (!File.Exists(path))
        {
            _logger.LogWarning("Earlier server data file {Path} not found", path);
            return null;
        }

        using var stream = File.OpenRead(path);
        return JsonSerializer.Deserialize<T>(stream, JsonOptions);
    }
}
