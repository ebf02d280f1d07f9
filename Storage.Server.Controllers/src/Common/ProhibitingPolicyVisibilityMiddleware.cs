using Microsoft.AspNetCore.Http;
using Microsoft.Extensions.DependencyInjection;
using Storage.Server.Contracts.Chat.V2.Contacts;
using Storage.Server.Contracts.Models;
using Storage.Server.Controllers.Extensions;
using Storage.Server.Dal.ProhibitingPolicies;
using Storage.Server.Dal.ProhibitingPolicies.Dtos.Requests;
using Storage.Server.Dal.ProhibitingPolicies.Services;

namespace Storage.Server.Controllers.Common;

/// <summary>
/// Запрещающая политика (`Module=3` / `Action=100004`) на раздел доступа "Файлы и папки":
/// сотрудник под запретом не видит запрещённые разделы в общем списке файлов/папок.
/// </summary>
/// <remarks>
/// Скрытые разделы вычисляются лениво в области видимости запроса.
/// </remarks>
public sealed class ProhibitingPolicyVisibilityMiddleware
{
	private readonly RequestDelegate _next;

	public ProhibitingPolicyVisibilityMiddleware(RequestDelegate next)
	{
		_next = next;
	}

	public async Task Invoke(HttpContext context)
	{
		ArgumentNullException.ThrowIfNull(context);

		var user = (context.User as LocalClaimsPrincipal)?.CurrentIdentity is UserIdentity { User: { } currentUser }
			? currentUser
			: null;
		// Users without a positive customer id are never filtered.
		if (user is null || user.CustomerId < 1)
		{
			await _next(context);
			return;
		}

		var ip = FixUserActivityExtension.GetApiContext(context.Request)?.Ip ?? user.ApiContext?.Ip;
		var services = context.RequestServices;

		// The factory runs only if something in the request asks for hidden sections, and the
		// scope lasts until the rest of the pipeline finishes.
		using var scope = ProhibitingPolicyVisibilityScope.Begin(() => services
			.GetRequiredService<IProhibitingPolicyCheckAccessService>()
			.GetHiddenCategoryIds(new CheckAccessActionRequest
			{
				Module = Modules.Disk,
				Action = 100004,
				User = user,
				CustomerId = user.CustomerId,
				Ip = ip
			}));

		await _next(context);
	}
}
