/*
 * Wraps the policy repository with customer-scoped access checks and input validation. GetAsync
 * both passes the caller's customer scope to the repository query and re-checks access on the
 * result. The update, duplicate, delete and usage methods reuse it as their existence and
 * permission gate. Creates and updates go through Normalize, which puts extension and MIME lists
 * into a standard form before saving, and then re-read the saved policy so the caller gets the
 * stored form. Validation failures surface as InvalidRequest exceptions with numeric codes.
 */
using System.Text.RegularExpressions;
using Storage.Server.Common.Consts;
using Storage.Server.Common.Exceptions;
using Storage.Server.Contracts.Models;
using Storage.Server.Dal.FileUploadPolicies;
using Storage.Server.Services.Customers;
using Storage.Server.Services.FileGroups;

namespace Storage.Server.Services.Impl.FileGroups;

public sealed class FileUploadPolicyService : IFileUploadPolicyService
{
    private readonly IFileUploadPolicyRepository _repository;
    private readonly ICustomerScopeAccessService _access;

    public FileUploadPolicyService(IFileUploadPolicyRepository repository, ICustomerScopeAccessService access)
    {
        _repository = repository;
        _access = access;
    }

    public async Task<List<FileUploadPolicy>> GetListAsync(User user, int? customerId, CancellationToken cancellationToken)
    {
        // An explicit customer narrows the query to that one customer, after an access check.
        if (customerId.HasValue) { EnsureAccess(user, customerId); return await _repository.GetListAsync([customerId.Value], cancellationToken, false).ConfigureAwait(false); }
        var global = _access.HasGlobalAccess(user);
        // Otherwise a global user passes an empty id list with the global flag set, and any other
        // user passes the customers accessible to them.
        return await _repository.GetListAsync(global ? [] : _access.GetAccessibleCustomerIds(user), cancellationToken, global).ConfigureAwait(false);
    }

    public async Task<FileUploadPolicy> GetAsync(User user, long id, CancellationToken cancellationToken)
    {
        // A null scope means an unrestricted lookup for global users; other users pass their
        // accessible customer ids as the scope.
        var scoped = _access.HasGlobalAccess(user) ? null : _access.GetAccessibleCustomerIds(user);
        var policy = await _repository.GetAsync(id, cancellationToken, scoped).ConfigureAwait(false) ?? throw new ApiException(ApiStatusCode.NotFound, 65006, "PolicyNotFound");
        // A policy with no customer passes only for users who have global access or at least one
        // accessible customer.
        EnsureAccess(user, policy.CustomerId); return policy;
    }

    public async Task<FileUploadPolicy> CreateAsync(User user, FileUploadPolicy policy, CancellationToken cancellationToken)
    {
        // The customer check runs before EnsureAccess, because EnsureAccess with a null customer
        // id passes for any user with some access. Id and IsSystem are reset so that
        // caller-supplied values never reach the repository.
        EnsureCustomerRequired(policy); EnsureAccess(user, policy.CustomerId); Normalize(policy); policy.Id = 0; policy.IsSystem = false;
        var id = await _repository.SaveAsync(policy, user.Id, cancellationToken);
        // Re-reading returns the normalized, stored form and repeats the access check.
        return await GetAsync(user, id, cancellationToken);
    }

    public async Task<FileUploadPolicy> UpdateAsync(User user, FileUploadPolicy policy, CancellationToken cancellationToken)
    {
        if (policy == null) throw Invalid(65005, "PolicyNotSpecified");
        // The lookup enforces both existence and access before the system flag is examined.
        var stored = await GetAsync(user, policy.Id, cancellationToken);
        if (stored.IsSystem) throw Invalid(65015, "SystemPolicyCannotBeModified");
        // Copying the stored customer stops an update from moving the policy to another customer,
        // and it also meets Normalize's customer requirement.
        policy.CustomerId = stored.CustomerId; Normalize(policy); await _repository.SaveAsync(policy, user.Id, cancellationToken);
        return await GetAsync(user, policy.Id, cancellationToken);
    }

    public async Task<FileUploadPolicy> DuplicateAsync(User user, long id, string? name, int customerId, CancellationToken cancellationToken)
    {
        if (customerId <= 0) throw Invalid(65008, "PolicyCustomerRequired");
        // Access is checked on both the source policy and the target customer.
        var source = await GetAsync(user, id, cancellationToken); EnsureAccess(user, customerId);
        // The lists are copied into new arrays. CreateAsync then validates the name, so a null or
        // blank name fails with PolicyNameInvalid.
        return await CreateAsync(user, new FileUploadPolicy
        {
            CustomerId = customerId, Name = name, Mode = source.Mode, Extensions = source.Extensions.ToArray(),
            CustomExtensions = source.CustomExtensions.ToArray(), ManualMimeCheckEnabled = source.ManualMimeCheckEnabled,
            ManualMimeTypes = source.ManualMimeTypes.ToArray()
        }, cancellationToken);
    }

    public async Task DeleteAsync(User user, long id, CancellationToken cancellationToken)
    { await GetAsync(user, id, cancellationToken); await _repository.DeleteAsync(id, cancellationToken); }

    public async Task<List<FileUploadPolicyUsage>> GetUsageAsync(
        User user, long id, string? query, int offset, int count, CancellationToken cancellationToken, int? customerId = null)
    {
        await GetAsync(user, id, cancellationToken);
        // This runs after the policy check; count must be 1 to 200, so 0 or 201 is rejected.
        if (offset < 0 || count is < 1 or > 200) throw Invalid(65023, "PolicyUsagePageInvalid");
        if (customerId.HasValue)
        {
            EnsureAccess(user, customerId);
            return await _repository.GetUsageAsync(id, [customerId.Value], false, query, offset, count, cancellationToken);
        }

        var global = _access.HasGlobalAccess(user);
        var scope = global ? [] : _access.GetAccessibleCustomerIds(user);
        return await _repository.GetUsageAsync(id, scope, global, query, offset, count, cancellationToken);
    }

    private void EnsureAccess(User user, int? customerId)
    {
        // With no customer id, global access or at least one accessible customer is enough.
        if (!(customerId.HasValue ? _access.HasAccess(user, customerId.Value)
            : _access.HasGlobalAccess(user) || _access.GetAccessibleCustomerIds(user).Any()))
            throw new ApiException(ApiStatusCode.Forbidden, 51006, "NoRights");
    }

    private static void EnsureCustomerRequired(FileUploadPolicy policy)
    {
        if (policy == null) throw Invalid(65005, "PolicyNotSpecified");
        if (!policy.CustomerId.HasValue || policy.CustomerId.Value <= 0)
            throw Invalid(65008, "PolicyCustomerRequired");
    }

    /// <summary>
    /// Accepts only lowercase type/subtype pairs with a listed top-level type or an x- prefix, and
    /// no parameters. "application/vnd.ms-excel" matches and "text/plain; charset=utf-8" does not.
    /// Normalize lowercases entries before matching.
    /// </summary>
    internal static readonly Regex MimeTypePattern = new(
        "^(application|audio|example|font|haptics|image|message|model|multipart|text|video|x-[a-z0-9][a-z0-9.+-]*)/[a-z0-9](?:[a-z0-9._+-]*[a-z0-9])?$",
        RegexOptions.Compiled | RegexOptions.CultureInvariant);

    private static void Normalize(FileUploadPolicy policy)
    {
        if (policy == null) throw Invalid(65005, "PolicyNotSpecified");
        // The name is trimmed first, so whitespace-only names are rejected and the 256-character
        // limit applies to the trimmed name.
        policy.Name = policy.Name?.Trim(); if (string.IsNullOrEmpty(policy.Name)) throw Invalid(65007, "PolicyNameInvalid");
        if (policy.Name.Length > 256) throw Invalid(65024, "PolicyNameTooLong");
        if (!policy.CustomerId.HasValue || policy.CustomerId.Value <= 0) throw Invalid(65008, "PolicyCustomerRequired");
        if (!Enum.IsDefined(typeof(FileUploadPolicyMode), policy.Mode)) throw Invalid(65010, "PolicyModeInvalid");
        policy.Extensions = NormalizeExtensions(policy.Extensions); policy.CustomExtensions = NormalizeExtensions(policy.CustomExtensions);
        // Standard extensions are the ones the catalog lists, matched ordinally against the
        // already-lowercased normalized values.
        var standard = FileUploadPolicyCatalog.GetTypes().Select(x => x.Extension).ToHashSet(StringComparer.Ordinal);
        if (policy.Extensions.Any(x => !standard.Contains(x))) throw Invalid(65011, "StandardExtensionUnknown");
        // Custom entries found in the catalog move to the standard list, which is then
        // deduplicated and sorted. For example, [".pdf"] with custom ["DOCX", "*.abc"] gives
        // [".docx", ".pdf"] and [".abc"] when ".docx" is a catalog type.
        policy.Extensions = policy.Extensions.Concat(policy.CustomExtensions.Where(standard.Contains)).Distinct().OrderBy(x => x).ToArray();
        policy.CustomExtensions = policy.CustomExtensions.Where(x => !standard.Contains(x)).ToArray();
        // Null entries stay null after this step and then fail the check below.
        policy.ManualMimeTypes = (policy.ManualMimeTypes ?? []).Select(x => x?.Trim().ToLowerInvariant()).Distinct().ToArray();
        if (policy.ManualMimeTypes.Any(x => x == null || x.Length > 256 || !MimeTypePattern.IsMatch(x))) throw Invalid(65013, "ManualMimeInvalid");
        if (policy.ManualMimeCheckEnabled && policy.ManualMimeTypes.Length == 0) throw Invalid(65014, "ManualMimeRequired");
        var manualRuleActive = policy.ManualMimeCheckEnabled && policy.ManualMimeTypes.Length > 0;
        // A policy must restrict something: at least one extension of either kind, or an enabled,
        // non-empty manual MIME list.
        if (policy.Extensions.Length == 0 && policy.CustomExtensions.Length == 0 && !manualRuleActive)
            throw Invalid(65025, "Укажите хотя бы один формат файла: расширение или MIME-тип.");
    }

    private static string[] NormalizeExtensions(string[]? extensions)
        => (extensions ?? []).Select(value =>
        {
            var normalized = value?.Trim().ToLowerInvariant();
            // A leading "*." or "." is stripped one step at a time, so " *.PDF" becomes "pdf" and
            // is returned as ".pdf". "..pdf" keeps a leading dot and fails the pattern.
            if (normalized?.StartsWith("*.", StringComparison.Ordinal) == true) normalized = normalized[1..];
            if (normalized?.StartsWith(".", StringComparison.Ordinal) == true) normalized = normalized[1..];
            // Null entries fail here too, and the 64-character limit does not count the dot added
            // on return.
            if (string.IsNullOrEmpty(normalized) || normalized.Length > 64 || !Regex.IsMatch(normalized, "^[a-z0-9][a-z0-9_+-]*$"))
                throw Invalid(65012, "ExtensionInvalid");
            return "." + normalized;
        }).Distinct().OrderBy(x => x).ToArray();

    /// <summary>
    /// Only builds the InvalidRequest exception; each caller throws it.
    /// </summary>
    private static ApiException Invalid(int code, string key) => new(ApiStatusCode.InvalidRequest, code, key);
}
