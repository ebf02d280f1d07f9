/*
 * Returns a link preview for the url query value through ILinkPreviewService. It answers 204 when
 * the service gives no preview and 200 with the preview otherwise.
 */
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Mvc;
using R7.Dialogs.Service.Services;

namespace Storage.Server.Controllers.Controllers.Dialogs;

/// <summary>
/// Превью ссылок.
/// </summary>
[Route("api/v1/dialogs/link-preview")]
public sealed class DialogLinksController : DialogsControllerBase
{
    private readonly ILinkPreviewService _previews;

    public DialogLinksController(ILinkPreviewService previews)
    {
        _previews = previews ?? throw new ArgumentNullException(nameof(previews));
    }

    [HttpGet("")]
    public async Task<IActionResult> Get([FromQuery] string url, CancellationToken cancellationToken)
    {
        // The url goes to the service exactly as bound, with no check here. The service alone
        // decides whether a preview exists.
        var preview = await _previews.GetAsync(url, cancellationToken).ConfigureAwait(false);
        return preview is null ? NoContent() : Ok(preview);
    }
}
