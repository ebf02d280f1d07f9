/*
 * Serves actions on one message identified by a long id, plus batch delete and forward, which take
 * their targets from the body. Each action calls IMessageService with DialogsUser, and forward
 * also passes Ks24Credentials. Reads, edit, reaction and pin actions return the service result
 * with 200, while both delete actions answer 204.
 */
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Mvc;
using R7.Dialogs.Service.Models;
using R7.Dialogs.Service.Services;

namespace Storage.Server.Controllers.Controllers.Dialogs;

/// <summary>
/// Действия с отдельным сообщением.
/// </summary>
[Route("api/v1/dialogs/messages")]
public sealed class DialogMessagesController : DialogsControllerBase
{
    private readonly IMessageService _messages;

    public DialogMessagesController(IMessageService messages)
    {
        _messages = messages ?? throw new ArgumentNullException(nameof(messages));
    }

    [HttpGet("{messageId:long}")]
    public async Task<IActionResult> Get(long messageId, CancellationToken cancellationToken)
    {
        var message = await _messages.GetMessageAsync(DialogsUser, messageId, cancellationToken).ConfigureAwait(false);
        return Ok(message);
    }

    [HttpGet("{messageId:long}/readers")]
    public async Task<IActionResult> Readers(long messageId, CancellationToken cancellationToken)
    {
        var result = await _messages.GetReadersAsync(DialogsUser, messageId, cancellationToken).ConfigureAwait(false);
        return Ok(result);
    }

    [HttpPut("{messageId:long}")]
    public async Task<IActionResult> Edit(long messageId, [FromBody] EditMessageRequest request, CancellationToken cancellationToken)
    {
        var message = await _messages.EditAsync(DialogsUser, messageId, request, cancellationToken).ConfigureAwait(false);
        return Ok(message);
    }

    [HttpDelete("{messageId:long}")]
    public async Task<IActionResult> Delete(long messageId, CancellationToken cancellationToken)
    {
        await _messages.DeleteAsync(DialogsUser, messageId, cancellationToken).ConfigureAwait(false);
        return NoContent();
    }

    /// <summary>
    /// Batch delete is a POST to the literal delete segment, and its ids come from the body. The
    /// long constraint on messageId keeps that segment from matching the single-message routes.
    /// </summary>
    [HttpPost("delete")]
    public async Task<IActionResult> DeleteMany([FromBody] DeleteMessagesRequest request, CancellationToken cancellationToken)
    {
        await _messages.DeleteManyAsync(DialogsUser, request, cancellationToken).ConfigureAwait(false);
        return NoContent();
    }

    /// <summary>
    /// Переслать сообщения в другой чат.
    /// </summary>
    [HttpPost("forward")]
    public async Task<IActionResult> Forward([FromBody] ForwardMessagesRequest request, CancellationToken cancellationToken)
    {
        // Forwarding is the only action in this controller that passes Ks24Credentials. No chat id
        // appears in the route, so the target comes from the body.
        var result = await _messages.ForwardAsync(DialogsUser, Ks24Credentials, request, cancellationToken).ConfigureAwait(false);
        return Ok(result);
    }

    [HttpPost("{messageId:long}/reactions")]
    public async Task<IActionResult> AddReaction(long messageId, [FromBody] ReactionRequest request, CancellationToken cancellationToken)
    {
        var message = await _messages.AddReactionAsync(DialogsUser, messageId, request, cancellationToken).ConfigureAwait(false);
        return Ok(message);
    }

    [HttpDelete("{messageId:long}/reactions")]
    public async Task<IActionResult> RemoveReaction(long messageId, [FromQuery] string emoji, CancellationToken cancellationToken)
    {
        // The emoji is read from the query string, not from a body, so clients must percent-encode
        // it in the URL. The value is passed on as bound, without any check here.
        var message = await _messages.RemoveReactionAsync(DialogsUser, messageId, emoji, cancellationToken).ConfigureAwait(false);
        return Ok(message);
    }

    [HttpPost("{messageId:long}/pin")]
    public async Task<IActionResult> Pin(long messageId, CancellationToken cancellationToken)
    {
        // Pin and Unpin share SetPinnedAsync on the same route and differ only in the flag: POST
        // passes true and DELETE passes false.
        var message = await _messages.SetPinnedAsync(DialogsUser, messageId, true, cancellationToken).ConfigureAwait(false);
        return Ok(message);
    }

    [HttpDelete("{messageId:long}/pin")]
    public async Task<IActionResult> Unpin(long messageId, CancellationToken cancellationToken)
    {
        var message = await _messages.SetPinnedAsync(DialogsUser, messageId, false, cancellationToken).ConfigureAwait(false);
        return Ok(message);
    }
}
