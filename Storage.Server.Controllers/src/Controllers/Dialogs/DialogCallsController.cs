/*
 * Serves a user's call history and the accept, decline and end actions on a single call. Each
 * action goes to ICallService with DialogsUser as the acting user. Accept returns its connection
 * result with 200, and the other two answer 204.
 */
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Mvc;
using R7.Dialogs.Service.Services;

namespace Storage.Server.Controllers.Controllers.Dialogs;

/// <summary>
/// Статус звонков и история вызовов.
/// </summary>
[Route("api/v1/dialogs/calls")]
public sealed class DialogCallsController : DialogsControllerBase
{
    private readonly ICallService _calls;

    public DialogCallsController(ICallService calls)
    {
        _calls = calls ?? throw new ArgumentNullException(nameof(calls));
    }

    /// <summary>
    /// История вызовов.
    /// </summary>
    [HttpGet("")]
    public async Task<IActionResult> History([FromQuery] long? beforeId, [FromQuery] int limit, CancellationToken cancellationToken)
    {
        // The limit falls back to 50 when it is absent or not positive. A missing limit binds to
        // 0, so both no limit and ?limit=0 ask for 50, while ?limit=20 passes 20 through. An
        // omitted beforeId stays null and is passed on as is.
        var items = await _calls.GetHistoryAsync(DialogsUser, beforeId, limit <= 0 ? 50 : limit, cancellationToken).ConfigureAwait(false);
        return Ok(items);
    }

    [HttpPost("{callId:long}/accept")]
    public async Task<IActionResult> Accept(long callId, CancellationToken cancellationToken)
    {
        var connection = await _calls.AcceptAsync(DialogsUser, callId, cancellationToken).ConfigureAwait(false);
        return Ok(connection);
    }

    [HttpPost("{callId:long}/decline")]
    public async Task<IActionResult> Decline(long callId, CancellationToken cancellationToken)
    {
        await _calls.DeclineAsync(DialogsUser, callId, cancellationToken).ConfigureAwait(false);
        return NoContent();
    }

    [HttpPost("{callId:long}/end")]
    public async Task<IActionResult> End(long callId, CancellationToken cancellationToken)
    {
        await _calls.EndAsync(DialogsUser, callId, cancellationToken).ConfigureAwait(false);
        return NoContent();
    }
}
