/*
 * Declares four operations over DlpSettingsDto records: listing by an optional customer id, and
 * fetching, saving and deleting by id on behalf of a User.
 */
using Storage.Server.Contracts.Dlp;
using Storage.Server.Contracts.Models;

namespace Storage.Server.Services.Dlp;

public interface IDlpSettingsService
{
    List<DlpSettingsDto> GetList(long? customerId);
    DlpSettingsDto GetById(long id, User currentUser);
    DlpSettingsDto Save(DlpSettingsDto dto, User currentUser);
    void Delete(long id, User currentUser);
}
