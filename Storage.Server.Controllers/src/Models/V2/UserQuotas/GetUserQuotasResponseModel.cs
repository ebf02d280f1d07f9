/*
 * Paged response whose items are UserQuotaModel entries; it adds no members.
 */
using Storage.Server.Services.Common;

namespace Storage.Server.Controllers.Models.V2.UserQuotas;

public class GetUserQuotasResponseModel : BasePagedResponse<UserQuotaModel>
{
}
