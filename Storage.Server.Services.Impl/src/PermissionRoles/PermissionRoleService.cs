/*
 * Manages permission roles and the permission codes linked to them, using one repository for all
 * reads and writes. Reads pass through GetExisting for the not-found check and then MapToDetails,
 * which loads the links for all requested roles in one call and attaches sorted codes. Writes run
 * in a fixed order: normalize the input, validate it, persist the role row, sync the links through
 * SyncPermissionCodesInternal, and then re-read through Get so callers receive the stored state.
 * Permission codes are checked against the known permissions before any role row is written.
 */
using Storage.Server.Common.Consts;
using Storage.Server.Common.Exceptions;
using Storage.Server.Contracts.Helpers;
using Storage.Server.Dal.PermissionRoles;
using Storage.Server.Dal.PermissionRoles.Entities;
using Storage.Server.Services.PermissionRoles;
using Storage.Server.Services.PermissionRoles.Entities;

namespace Storage.Server.Services.Impl.PermissionRoles;

public sealed class PermissionRoleService : IPermissionRoleService
{
    private readonly IPermissionRoleRepository _permissionRoleRepository;

    public PermissionRoleService(IPermissionRoleRepository permissionRoleRepository)
    {
        _permissionRoleRepository = permissionRoleRepository;
    }

    public List<PermissionRoleDetails> GetList(string? query = null)
    {
        var roles = _permissionRoleRepository.GetList(query);
        return MapToDetails(roles);
    }

    public PermissionRoleDetails Get(long id)
    {
        var role = GetExisting(id);
        // Wraps the single entity in a list so the batched mapping used by GetList is reused;
        // First cannot fail here because MapToDetails returns one item for each input role.
        return MapToDetails(new List<PermissionRoleEntity>(capacity: 1) { role }).First();
    }

    public PermissionRoleDetails Create(PermissionRoleDetails role)
    {
        if (role == null)
            throw new ApiException(ApiStatusCode._400_BadRequest, ApiReasonCode.EmptyParameter, "EmptyParameter");

        // Create always normalizes codes, so a null PermissionCodes becomes an empty list. The
        // role is then created with no permissions instead of failing the null check in
        // GetValidatedPermissions.
        Normalize(role, normalizePermissionCodes: true);
        ValidateRole(role);
        // Validating before Add means an unknown code rejects the request before any role row
        // exists.
        ValidatePermissionCodes(role.PermissionCodes);

        var now = DateTime.UtcNow;
        var entity = _permissionRoleRepository.Add(new PermissionRoleEntity
        {
            Name = role.Name!,
            Description = role.Description,
            Type = Contracts.PermissionRoles.PermissionRoleType.Manual,
            CreatedAt = now,
            UpdatedAt = now
        });

        // Runs after Add because the links need the generated entity.Id.
        SyncPermissionCodesInternal(entity, role.PermissionCodes);
        return Get(entity.Id);
    }

    public PermissionRoleDetails Update(PermissionRoleDetails role)
    {
        if (role == null)
            throw new ApiException(ApiStatusCode._400_BadRequest, ApiReasonCode.EmptyParameter, "EmptyParameter");

        var entity = GetExisting(role.Id);
        // A null PermissionCodes leaves the existing links untouched. A non-null list, even an
        // empty one, replaces them, so sending [] removes every permission from the role.
        var normalizePermissionCodes = role.PermissionCodes != null;
        Normalize(role, normalizePermissionCodes);
        ValidateRole(role);

        if (normalizePermissionCodes)
            ValidatePermissionCodes(role.PermissionCodes);

        // Name and Description are overwritten on every update, and a blank description has
        // already become null. Type and CreatedAt keep their stored values.
        entity.Name = role.Name;
        entity.Description = role.Description;
        entity.UpdatedAt = DateTime.UtcNow;

        _permissionRoleRepository.Update(entity);

        if (normalizePermissionCodes)
            SyncPermissionCodesInternal(entity, role.PermissionCodes);

        return Get(entity.Id);
    }

    public void Delete(long id)
    {
        var entity = GetExisting(id);

        // Type is tested as flags, so any role whose Type includes the System bit is refused.
        if (HasRoleType(entity, Contracts.PermissionRoles.PermissionRoleType.System))
            throw new ApiException(ApiStatusCode._400_BadRequest, ApiReasonCode.NoRights, "Системные роли нельзя удалять.");

        // This check runs before Delete so that a role still referenced by legacy roles is kept.
        if (_permissionRoleRepository.IsUsedByLegacyRoles(id))
            throw new ApiException(ApiStatusCode._400_BadRequest, ApiReasonCode.Duplicate, "PermissionRole используется legacy-ролями.");

        _permissionRoleRepository.Delete(id);
    }

    public List<PermissionDetails> GetPermissions()
    {
        return _permissionRoleRepository.GetPermissions()
            .OrderBy(x => x.Code)
            .Select(x => new PermissionDetails
            {
                Code = x.Code,
                Description = x.Description
            })
            .ToList();
    }

    public List<string> GetPermissionCodes(long permissionRoleId)
    {
        // Called only for its not-found exception, so an unknown id throws instead of yielding an
        // empty list.
        GetExisting(permissionRoleId);
        var links = _permissionRoleRepository.GetPermissionRolePermissionLinks(new List<long>(capacity: 1) { permissionRoleId });
        return links.Select(x => x.PermissionCode).OrderBy(x => x).ToList();
    }

    public void UpdatePermissionCodes(long permissionRoleId, List<string> permissionCodes)
    {
        if (permissionCodes == null)
            throw new ApiException(ApiStatusCode._400_BadRequest, ApiReasonCode.EmptyParameter, "PermissionCodes");

        var role = GetExisting(permissionRoleId);
        SyncPermissionCodesInternal(role, permissionCodes);
    }

    private List<PermissionRoleDetails> MapToDetails(List<PermissionRoleEntity> roles)
    {
        // An empty input returns early and never calls the repository.
        if (!roles.FastAny())
            return new List<PermissionRoleDetails>(0);

        var roleIds = roles.Select(x => x.Id).ToList();
        // Uses one link query for all roles and groups the links by role id with codes sorted,
        // avoiding a query per role.
        var permissionLinks = _permissionRoleRepository.GetPermissionRolePermissionLinks(roleIds)
            .GroupBy(x => x.PermissionRoleId)
            .ToDictionary(
                x => x.Key,
                x => x.Select(y => y.PermissionCode).OrderBy(y => y).ToList());

        return roles.Select(role =>
        {
            List<string> permissionCodes;
            // Roles with no links are absent from the dictionary; TryGetValue leaves null, which
            // the initializer below turns into an empty list.
            permissionLinks.TryGetValue(role.Id, out permissionCodes);

            return new PermissionRoleDetails
            {
                Id = role.Id,
                Name = role.Name,
                Description = role.Description,
                Type = role.Type,
                PermissionCodes = permissionCodes ?? new List<string>(0)
            };
        }).ToList();
    }

    private PermissionRoleEntity GetExisting(long id)
    {
        var role = _permissionRoleRepository.Get(id);
        // A missing role is reported as 400 with the ObjectNotFound reason.
        if (role == null)
            throw new ApiException(ApiStatusCode._400_BadRequest, ApiReasonCode.ObjectNotFound, "ObjectNotFound");

        return role;
    }

    /// <summary>
    /// Syncs by diffing permission ids. For example, existing links {1,2} and requested codes
    /// resolving to {2,3} give toAdd [3] and toRemove [1], while link 2 is left as is.
    /// </summary>
    private void SyncPermissionCodesInternal(PermissionRoleEntity role, List<string>? permissionCodes)
    {
        // Throws on null or unknown codes before any link is changed.
        var validatedPermissions = GetValidatedPermissions(permissionCodes);
        var existingLinks = _permissionRoleRepository.GetPermissionRolePermissionLinks(new List<long>(capacity: 1) { role.Id });

        var existingPermissionIds = existingLinks.Select(x => x.PermissionId).Distinct().ToList();
        var requestedPermissionIds = validatedPermissions.Select(x => x.Id).Distinct().ToList();

        var toAdd = requestedPermissionIds.Except(existingPermissionIds).ToList();
        var toRemove = existingPermissionIds.Except(requestedPermissionIds).ToList();

        _permissionRoleRepository.SyncPermissionRolePermissions(role.Id, toAdd, toRemove);
    }

    private static void ValidateRole(PermissionRoleDetails role)
    {
        if (string.IsNullOrWhiteSpace(role.Name))
            throw new ApiException(ApiStatusCode._400_BadRequest, ApiReasonCode.EmptyParameter, nameof(PermissionRoleDetails.Name));

        // Length is measured after Normalize trimmed the name, so surrounding spaces do not count.
        if (role.Name!.Length > 256)
            throw new ApiException(ApiStatusCode._400_BadRequest, ApiReasonCode.FieldMax255, "Слишком длинное имя роли.");
    }

    private static void Normalize(PermissionRoleDetails role, bool normalizePermissionCodes)
    {
        role.Name = role.Name?.Trim();
        // A whitespace-only description is stored as null.
        role.Description = string.IsNullOrWhiteSpace(role.Description) ? null : role.Description.Trim();

        if (normalizePermissionCodes)
            role.PermissionCodes = NormalizePermissionCodes(role.PermissionCodes);
    }

    private void ValidatePermissionCodes(IEnumerable<string>? permissionCodes)
    {
        GetValidatedPermissions(permissionCodes);
    }

    private List<PermissionEntity> GetValidatedPermissions(IEnumerable<string>? permissionCodes)
    {
        if (permissionCodes == null)
            throw new ApiException(ApiStatusCode._400_BadRequest, ApiReasonCode.EmptyParameter, "PermissionCodes");

        var normalizedCodes = NormalizePermissionCodes(permissionCodes);
        var validatedPermissions = _permissionRoleRepository.GetPermissionsByCodes(normalizedCodes);
        // A mismatch between the count of distinct normalized codes and the count of returned
        // permissions is treated as an unknown code. For example, three codes with only two
        // matches throws.
        if (validatedPermissions.Count != normalizedCodes.Count)
            throw new ApiException(ApiStatusCode._400_BadRequest, ApiReasonCode.IncorrectParameter, "Передан неизвестный permission.");

        return validatedPermissions;
    }

    private static List<string> NormalizePermissionCodes(IEnumerable<string>? permissionCodes)
    {
        // Drops blanks, trims, removes case-insensitive duplicates keeping the first spelling, and
        // sorts. For example, [" Read ", "read", ""] becomes ["Read"].
        return permissionCodes?
            .Where(x => !string.IsNullOrWhiteSpace(x))
            .Select(x => x.Trim())
            .Distinct(StringComparer.OrdinalIgnoreCase)
            .OrderBy(x => x)
            .ToList()
            ?? new List<string>(0);
    }

    private static bool HasRoleType(PermissionRoleEntity role, Contracts.PermissionRoles.PermissionRoleType type)
    {
        // Bitwise flag test that is true only when every bit of type is set in role.Type.
        return (role.Type & type) == type;
    }
}
