/*
 * Exposes the user import flow as three authenticated JSON endpoints that hand each request,
 * together with the caller, to IUserImportApiService and return its result with 200. Preview
 * accepts an uploaded table file as multipart form data and returns parsed rows. Validate checks
 * rows without creating users. Confirm creates the users.
 */
using System.Threading;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;
using Storage.Server.Controllers.Common;
using Storage.Server.Controllers.Controllers.Helpers;
using Storage.Server.Controllers.Filters;
using Storage.Server.Controllers.Models.V1.UserImport;
using Storage.Server.Controllers.Services.UserImport;

namespace Storage.Server.Controllers.Controllers;

/// <summary>
/// These class-level attributes apply to every action, so each endpoint needs an authenticated
/// caller and also carries the users.create permission requirement.
/// </summary>
[ApiController]
[Route("api/v1/users/import")]
[Authorize]
[Produces("application/json")]
[RequiresPermission("users.create")]
public sealed class UserImportController : BaseController
{
    /// <summary>
    /// Only Preview uses this limit: 10 × 1024 × 1024 = 10,485,760 plus 1,048,576 gives 11,534,336
    /// bytes; RequestSizeLimit rejects larger request bodies, which matches the declared 413
    /// response.
    /// </summary>
    private const long UserImportTransportLimit = 10L * 1024 * 1024 + 1024 * 1024;
    private readonly IUserImportApiService _userImportApiService;

    /// <summary>
    /// Ctor
    /// </summary>
    public UserImportController(IUserImportApiService userImportApiService)
    {
        _userImportApiService = userImportApiService;
    }

    /// <summary>
    /// Разбирает табличный файл и возвращает строки для проверки.
    /// </summary>
    [HttpPost("file/preview")]
    [Consumes("multipart/form-data")]
    [RequestSizeLimit(UserImportTransportLimit)]
    [ProducesResponseType(typeof(UserImportFilePreviewResponse), 200)]
    [ProducesResponseType(400)]
    [ProducesResponseType(413)]
    [ProducesResponseType(401)]
    [ProducesResponseType(403)]
    public async Task<IActionResult> Preview([FromForm] UserImportFilePreviewRequest request, CancellationToken cancellationToken)
    {
        // CurrentUser is passed through so the service sees who is importing.
        var result = await _userImportApiService.PreviewFileAsync(request, CurrentUser, cancellationToken).ConfigureAwait(false);
        return Ok(result);
    }

    /// <summary>
    /// Проверяет строки импорта без создания пользователей.
    /// </summary>
    [HttpPost("validate")]
    [ProducesResponseType(typeof(UserImportValidationResponse), 200)]
    [ProducesResponseType(400)]
    [ProducesResponseType(401)]
    [ProducesResponseType(403)]
    public async Task<IActionResult> Validate([FromBody] UserImportRowsRequest request, CancellationToken cancellationToken)
    {
        var result = await _userImportApiService.ValidateAsync(request, CurrentUser, cancellationToken).ConfigureAwait(false);
        return Ok(result);
    }

    /// <summary>
    /// Создает пользователей из загруженной таблицы.
    /// </summary>
    [HttpPost("confirm")]
    [ProducesResponseType(typeof(UserImportConfirmResponse), 200)]
    [ProducesResponseType(400)]
    [ProducesResponseType(401)]
    [ProducesResponseType(403)]
    public async Task<IActionResult> Confirm([FromBody] UserImportRowsRequest request, CancellationToken cancellationToken)
    {
        var result = await _userImportApiService.ConfirmAsync(
            request,
            CurrentUser,
            $"{Request.Scheme}://{Request.Host}",
            cancellationToken).ConfigureAwait(false);
        return Ok(result);
    }
}
