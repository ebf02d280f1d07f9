using Storage.Server.Common.Consts;
using Storage.Server.Common.Exceptions;
using Storage.Server.Dal.FileGroups;
using Storage.Server.Dal.FileGroups.Entities;
using Storage.Server.Services.FileGroups;
using Storage.Server.Services.FileGroups.Entities;

namespace Storage.Server.Services.Impl.FileGroups;

/// <summary>
/// File groups (named sets of file masks and MIME types) of the table FileGroups. The lists of a
/// group are kept as one text each, the items joined by ';' ("*.doc;*.docx"). System groups are
/// neither changed nor deleted; a deleted group stays in the table, hidden from the reads.
/// </summary>
public sealed class FileGroupsService : IFileGroupsService
{
    private const char MaskSeparator = ';';

    private readonly IFileGroupsRepository _fileGroupsRepository;

    public FileGroupsService(IFileGroupsRepository fileGroupsRepository)
    {
        _fileGroupsRepository = fileGroupsRepository;
    }

    /// <summary>A missing or deleted group is NotFound.</summary>
    public FileGroupDetails Get(long id) => Map(GetEntity(id));

    /// <summary>The groups of the customers, with the groups of no customer.</summary>
    public List<FileGroupDetails> GetList(List<int> customerIds)
        => _fileGroupsRepository.GetList(customerIds ?? new List<int>(0)).Select(Map).ToList();

    /// <summary>Created groups are never system groups: those come with the server.</summary>
    public FileGroupDetails Create(FileGroupDetails group, long userId)
    {
        ArgumentNullException.ThrowIfNull(group);
        var name = GetName(group);

        var now = DateTime.UtcNow;
        var entity = _fileGroupsRepository.Add(new FileGroup
        {
            CustomerId = group.CustomerId,
            Name = name,
            IsSystem = false,
            CreatedAt = now,
            CreatedBy = userId,
            UpdatedAt = now,
            UpdatedBy = userId,
            IncludeFilesMask = Join(group.IncludeFiles),
            ExcludeFilesMask = Join(group.ExcludeFiles),
            MimeTypeCheck = Join(group.MimeTypeCheck)
        });
        return Map(entity);
    }

    /// <summary>Changes the name and the lists; the customer and the system flag stay as stored.</summary>
    public FileGroupDetails Update(FileGroupDetails group, long userId)
    {
        ArgumentNullException.ThrowIfNull(group);
        var current = GetEntity(group.Id);
        if (current.IsSystem)
        {
            throw new ApiException(ApiStatusCode.BadRequest, "Системные группы нельзя изменять.");
        }

        current.Name = GetName(group);
        current.IncludeFilesMask = Join(group.IncludeFiles);
        current.ExcludeFilesMask = Join(group.ExcludeFiles);
        current.MimeTypeCheck = Join(group.MimeTypeCheck);
        current.UpdatedAt = DateTime.UtcNow;
        current.UpdatedBy = userId;
        return Map(_fileGroupsRepository.Update(current));
    }

    public void Delete(long id, long userId)
    {
        var current = GetEntity(id);
        if (current.IsSystem)
        {
            throw new ApiException(ApiStatusCode.BadRequest, "Системные группы нельзя удалять.");
        }

        _fileGroupsRepository.Delete(id, userId);
    }

    /// <summary>
    /// Keeps, in the given order and once each, the ids of existing groups that belong to the
    /// customer or to no customer. No list gives no list.
    /// </summary>
    public List<long> FilterAllowedGroupIds(List<long> groupIds, int? customerId)
    {
        if (groupIds == null)
        {
            return null;
        }

        var ids = groupIds.Distinct().ToList();
        if (ids.Count == 0)
        {
            return ids;
        }

        var allowed = _fileGroupsRepository.GetByIds(ids)
            .Where(x => x.CustomerId == null || x.CustomerId == customerId)
            .Select(x => x.Id)
            .ToHashSet();
        return ids.Where(allowed.Contains).ToList();
    }

    private FileGroup GetEntity(long id)
        => _fileGroupsRepository.Get(id)
           ?? throw new ApiException(ApiStatusCode.NotFound, "Группа файлов не найдена.");

    private static string GetName(FileGroupDetails group)
    {
        if (string.IsNullOrWhiteSpace(group.Name))
        {
            throw new ApiException(ApiStatusCode.BadRequest, "Не задано имя группы файлов.");
        }

        return group.Name.Trim();
    }

    private static string Join(List<string> items)
        => items == null
            ? string.Empty
            : string.Join(MaskSeparator, items.Where(x => !string.IsNullOrWhiteSpace(x)).Select(x => x.Trim()).Distinct());

    private static List<string> Split(string value)
        => string.IsNullOrWhiteSpace(value)
            ? new List<string>(0)
            : value.Split(MaskSeparator, StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries).ToList();

    private static FileGroupDetails Map(FileGroup entity) => new()
    {
        Id = entity.Id,
        CustomerId = entity.CustomerId,
        Name = entity.Name,
        IsSystem = entity.IsSystem,
        IncludeFiles = Split(entity.IncludeFilesMask),
        ExcludeFiles = Split(entity.ExcludeFilesMask),
        MimeTypeCheck = Split(entity.MimeTypeCheck)
    };
}
