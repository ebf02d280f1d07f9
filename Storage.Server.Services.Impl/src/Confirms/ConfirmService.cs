using Newtonsoft.Json;
using Storage.Server.Common.Consts;
using Storage.Server.Common.Exceptions;
using Storage.Server.Contracts.Chat.Entities;
using Storage.Server.Contracts.Chat.Repositories;
using Storage.Server.Contracts.Models;

namespace Storage.Server.Services.Impl.Confirms;

/// <summary>
/// Invitation links of an organisation, kept as confirm requests (name key "Invitation", the code
/// as hash key, the invitation as JSON value, its expiry and organisation).
/// </summary>
public sealed class ConfirmService : IConfirmService
{
    /// <summary>
    /// Name key of the confirm requests that hold invitations.
    /// </summary>
    internal const string InvitationNameKey = "Invitation";

    private readonly IConfirmRequestsRepository _confirmRequestsRepository;

    public ConfirmService(IConfirmRequestsRepository confirmRequestsRepository)
    {
        _confirmRequestsRepository = confirmRequestsRepository;
    }

    /// <inheritdoc />
    public string CreateInvitation(User user, string name, DateTime? expired)
    {
        return CreateInvitation(user, new InvitationData { Name = name, Expired = expired, IsActive = true });
    }

    /// <summary>
    /// Stores a new invitation of the user's organisation under a new random code and returns the
    /// code.
    /// </summary>
    public string CreateInvitation(User user, InvitationData data)
    {
        ArgumentNullException.ThrowIfNull(user);
        if (data == null)
        {
            throw new ApiException(ApiStatusCode.BadRequest, "Invitation is empty");
        }

        var invitation = new InvitationData
        {
            Code = Guid.NewGuid().ToString("N"),
            Name = data.Name,
            Expired = data.Expired,
            IsActive = data.IsActive,
            CustomerId = user.CustomerId,
            CreatedBy = user.Id
        };

        _confirmRequestsRepository.Add(new ConfirmRequestsAdd
        {
            UserId = user.Id,
            NameKey = InvitationNameKey,
            HashKey = invitation.Code,
            Value = JsonConvert.SerializeObject(invitation),
            Expired = invitation.Expired,
            CustomerId = invitation.CustomerId
        });

        return invitation.Code;
    }

    /// <summary>
    /// Finds the invitation of a code; an expired or switched-off one comes back with IsActive
    /// false, an unknown code gives NotFound.
    /// </summary>
    public InvitationApplyData ValidateInvitation(string code)
    {
        if (string.IsNullOrWhiteSpace(code))
        {
            throw new ApiException(ApiStatusCode.BadRequest, "Invitation code is empty");
        }

        var entity = _confirmRequestsRepository.GetByKey(InvitationNameKey, code, withExpired: true)
                     ?? throw new ApiException(ApiStatusCode.NotFound, "Invitation not found");
        var invitation = Map(entity);

        return new InvitationApplyData
        {
            Code = invitation.Code,
            Name = invitation.Name,
            CustomerId = invitation.CustomerId,
            Expired = invitation.Expired,
            IsActive = invitation.IsActive && !IsExpired(invitation.Expired)
        };
    }

    /// <inheritdoc />
    public IEnumerable<InvitationData> GetInvitations(User user, int customerId)
    {
        ArgumentNullException.ThrowIfNull(user);

        return _confirmRequestsRepository.GetByKey(InvitationNameKey, customerId)
            .Select(Map)
            .ToList();
    }

    /// <summary>
    /// Deletes an invitation of the user's own organisation.
    /// </summary>
    public void DeleteInvitation(string code, User user)
    {
        GetOwnInvitation(code, user);

        _confirmRequestsRepository.Clear(InvitationNameKey, code);
    }

    /// <summary>
    /// Changes the name, expiry and activity of an invitation of the user's own organisation; the
    /// code and organisation stay.
    /// </summary>
    public void UpdateInvitation(InvitationData data, User user)
    {
        if (data == null)
        {
            throw new ApiException(ApiStatusCode.BadRequest, "Invitation is empty");
        }

        var entity = GetOwnInvitation(data.Code, user);
        var invitation = Map(entity);
        invitation.Name = data.Name;
        invitation.Expired = data.Expired;
        invitation.IsActive = data.IsActive;

        entity.Value = JsonConvert.SerializeObject(invitation);
        entity.Expired = invitation.Expired;
        _confirmRequestsRepository.Update(entity);
    }

    private ConfirmRequestEntity GetOwnInvitation(string code, User user)
    {
        ArgumentNullException.ThrowIfNull(user);
        if (string.IsNullOrWhiteSpace(code))
        {
            throw new ApiException(ApiStatusCode.BadRequest, "Invitation code is empty");
        }

        var entity = _confirmRequestsRepository.GetByKey(InvitationNameKey, code, withExpired: true)
                     ?? throw new ApiException(ApiStatusCode.NotFound, "Invitation not found");

        if (entity.CustomerId != user.CustomerId)
        {
            throw new ApiException(ApiStatusCode.Forbidden, ErrorCode.NoRights, "No rights to the invitation");
        }

        entity.HashKey ??= code;
        return entity;
    }

    /// <summary>
    /// The invitation stored in a confirm request; code, organisation and expiry are taken from
    /// the request's own columns.
    /// </summary>
    private static InvitationData Map(ConfirmRequestEntity entity)
    {
        var invitation = string.IsNullOrEmpty(entity.Value)
            ? new InvitationData()
            : JsonConvert.DeserializeObject<InvitationData>(entity.Value) ?? new InvitationData();

        invitation.Code = entity.HashKey;
        invitation.CustomerId = entity.CustomerId;
        invitation.Expired = entity.Expired;
        if (invitation.CreatedBy == 0)
        {
            invitation.CreatedBy = entity.UserId;
        }

        return invitation;
    }

    private static bool IsExpired(DateTime? expired)
    {
        return expired.HasValue && expired.Value <= DateTime.UtcNow;
    }
}
