/*
 * Manages chat webhooks and lists bot commands under api/v1/dialogs, and accepts messages posted
 * through a webhook token. The management actions pass the DialogsUser from the base controller
 * together with the route id to IWebhookService and return the result. The anonymous Post action
 * passes only the token, so the service alone resolves which chat the message belongs to. Every
 * action forwards the request's CancellationToken.
 */
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;
using R7.Dialogs.Service.Models;
using R7.Dialogs.Service.Services;

namespace Storage.Server.Controllers.Controllers.Dialogs;

[Route("api/v1/dialogs")]
public sealed class DialogWebhooksController : DialogsControllerBase
{
    readonly IWebhookService _webhooks;

    public DialogWebhooksController (IWebhookService webhooks)
    {
        // Fails at construction when no webhook service is supplied, rather than on the first
        // request.
        _webhooks = webhooks ?? throw new ArgumentNullException (nameof (webhooks));
    }

    /// <summary>
    /// The :long constraint means a non-numeric chatId does not match this route.
    /// </summary>
    [HttpGet ("chats/{chatId:long}/webhooks")]
    public async Task<IActionResult> List (long chatId, CancellationToken cancellationToken)
    {
        var items = await _webhooks.GetAsync (DialogsUser, chatId, cancellationToken).ConfigureAwait (false);
        return Ok (items);
    }

    [HttpPost ("chats/{chatId:long}/webhooks")]
    public async Task<IActionResult> Create (long chatId, [FromBody] WebhookRequest request, CancellationToken cancellationToken)
    {
        var item = await _webhooks.CreateAsync (DialogsUser, chatId, request, cancellationToken).ConfigureAwait (false);
        return Ok (item);
    }

    [HttpGet ("chats/{chatId:long}/bot-commands")]
    public async Task<IActionResult> Commands (long chatId, CancellationToken cancellationToken)
    {
        var items = await _webhooks.GetCommandsAsync (DialogsUser, chatId, cancellationToken).ConfigureAwait (false);
        return Ok (items);
    }

    [HttpDelete ("webhooks/{id:long}")]
    public async Task<IActionResult> Delete (long id, CancellationToken cancellationToken)
    {
        await _webhooks.DeleteAsync (DialogsUser, id, cancellationToken).ConfigureAwait (false);
        // Deletion returns 204 with an empty body instead of echoing the removed item.
        return NoContent ();
    }

    /// <summary>
    /// No authenticated user is needed here; the route token is the only thing identifying the
    /// target webhook.
    /// </summary>
    [AllowAnonymous]
    [HttpPost ("hooks/{token}")]
    public async Task<IActionResult> Post (string token, [FromBody] WebhookMessageRequest request, CancellationToken cancellationToken)
    {
        var message = await _webhooks.PostAsync (token, request, cancellationToken).ConfigureAwait (false);
        // Only the new message's id goes back to the caller, wrapped in an anonymous object.
        return Ok (new { id = message.Id });
    }
}
