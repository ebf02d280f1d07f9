/*
 * Creates, lists, validates, updates and deletes invitations identified by a string code; creation
 * takes a user with either a name and optional expiry or a full InvitationData.
 */
using Storage.Server.Contracts.Models;

namespace Storage.Server.Services.Impl.Confirms;

public interface IConfirmService
{
    string CreateInvitation(User user, string name , DateTime? expired);

    string CreateInvitation(User user, InvitationData data);

    InvitationApplyData ValidateInvitation(string code);

    IEnumerable<InvitationData> GetInvitations(User user, int customerId);

    void DeleteInvitation(string code, User user);

    void UpdateInvitation(InvitationData data, User user);
}
