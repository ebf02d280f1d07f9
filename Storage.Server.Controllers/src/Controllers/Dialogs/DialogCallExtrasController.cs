/*
 * Serves a chat's call extras over HTTP: inviting users into the call, issuing a guest link,
 * joining as a guest by code, and reading, starting or stopping the recording. Each action hands
 * its route values, body and the request-abort token to ICallExtrasService. It answers 204 when
 * there is nothing to return and 200 with the service result otherwise.
 */
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Mvc;
using R7.Dialogs.Service.Models;
using R7.Dialogs.Service.Services;

namespace Storage.Server.Controllers.Controllers.Dialogs;

/// <summary>
/// Групповые звонки, гость, запись.
/// </summary>
[Route("api/v1/dialogs")]
public sealed class DialogCallExtrasController : DialogsControllerBase
{
    private readonly ICallExtrasService _calls;

    public DialogCallExtrasController(ICallExtrasService calls)
    {
        _calls = calls ?? throw new ArgumentNullException(nameof(calls));
    }

    [HttpPost("chats/{chatId:long}/call/invite")]
    public async Task<IActionResult> Invite(long chatId, [FromBody] CallInviteRequest request, CancellationToken cancellationToken)
    {
        await _calls.InviteAsync(DialogsUser, chatId, request, cancellationToken).ConfigureAwait(false);
        return NoContent();
    }

    [HttpPost("chats/{chatId:long}/call/guest-link")]
    public async Task<IActionResult> GuestLink(long chatId, CancellationToken cancellationToken)
    {
        var link = await _calls.CreateGuestLinkAsync(DialogsUser, chatId, cancellationToken).ConfigureAwait(false);
        return Ok(link);
    }

    /// <summary>
    /// Authorization is skipped for this action, so the caller is identified only by the code in
    /// the path, and DialogsUser is never read here.
    /// </summary>
    [AllowAnonymous]
    [HttpPost("guest/{code}")]
    public async Task<IActionResult> JoinAsGuest(string code, [FromBody] GuestJoinRequest request, CancellationToken cancellationToken)
    {
        // A missing body binds to null, and the null-conditional then passes a null name to the
        // service instead of throwing here.
        var connection = await _calls.JoinAsGuestAsync(code, request?.Name, cancellationToken).ConfigureAwait(false);
        return Ok(connection);
    }

    [HttpGet("chats/{chatId:long}/call/recording")]
    public async Task<IActionResult> Recording(long chatId, CancellationToken cancellationToken)
    {
        var item = await _calls.GetRecordingAsync(DialogsUser, chatId, cancellationToken).ConfigureAwait(false);
        // When there is no recording the service returns null, and the client gets 204 instead of
        // 200, so it can tell the two cases apart by status code.
        return item is null ? NoContent() : Ok(item);
    }

    [HttpPost("chats/{chatId:long}/call/recording")]
    public async Task<IActionResult> StartRecording(long chatId, CancellationToken cancellationToken)
    {
        var item = await _calls.StartRecordingAsync(DialogsUser, chatId, cancellationToken).ConfigureAwait(false);
        return Ok(item);
    }

    [HttpDelete("chats/{chatId:long}/call/recording")]
    public async Task<IActionResult> StopRecording(long chatId, CancellationToken cancellationToken)
    {
        await _calls.StopRecordingAsync(DialogsUser, chatId, cancellationToken).ConfigureAwait(false);
        return NoContent();
    }
}
