/*
 * Maps the chat endpoints onto three services. Chat state, membership and read or delivery marks
 * go to IChatService, messages, topics, pins and media go to IMessageService, and joining a chat's
 * call goes to ICallService. Every action passes DialogsUser as the acting user. Create, Members,
 * AddMembers, UploadFolder and Send also pass Ks24Credentials. An action answers 200 with whatever
 * its service returns, or 204 when the service returns nothing. The long constraint on ids keeps
 * literal segments such as saved, delivered and documents from being taken as a chat id.
 */
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Mvc;
using R7.Dialogs.Service.Models;
using R7.Dialogs.Service.Services;

namespace Storage.Server.Controllers.Controllers.Dialogs;

/// <summary>
/// Чаты диалогов.
/// </summary>
[Route("api/v1/dialogs/chats")]
public sealed class DialogChatsController : DialogsControllerBase
{
    private readonly IChatService _chats;
    private readonly IMessageService _messages;
    private readonly ICallService _calls;

    public DialogChatsController(IChatService chats, IMessageService messages, ICallService calls)
    {
        // Each dependency is checked when the controller is constructed. A null registration
        // therefore fails at construction, not inside whichever action first uses it.
        _chats = chats ?? throw new ArgumentNullException(nameof(chats));
        _messages = messages ?? throw new ArgumentNullException(nameof(messages));
        _calls = calls ?? throw new ArgumentNullException(nameof(calls));
    }

    /// <summary>
    /// Список чатов пользователя.
    /// </summary>
    [HttpGet("")]
    public async Task<IActionResult> List(CancellationToken cancellationToken)
    {
        var result = await _chats.GetChatsAsync(DialogsUser, cancellationToken).ConfigureAwait(false);
        return Ok(result);
    }

    /// <summary>
    /// Информация по чату.
    /// </summary>
    [HttpGet("{chatId:long}")]
    public async Task<IActionResult> Get(long chatId, CancellationToken cancellationToken)
    {
        var chat = await _chats.GetChatAsync(DialogsUser, chatId, cancellationToken).ConfigureAwait(false);
        return Ok(chat);
    }

    /// <summary>
    /// Создать чат.
    /// </summary>
    [HttpPost("")]
    public async Task<IActionResult> Create([FromBody] CreateChatRequest request, CancellationToken cancellationToken)
    {
        // Unlike Update and Delete, creating a chat also passes Ks24Credentials along with the
        // user and the body.
        var chat = await _chats.CreateChatAsync(DialogsUser, Ks24Credentials, request, cancellationToken).ConfigureAwait(false);
        return Ok(chat);
    }

    [HttpPut("{chatId:long}")]
    public async Task<IActionResult> Update(long chatId, [FromBody] UpdateChatRequest request, CancellationToken cancellationToken)
    {
        var chat = await _chats.UpdateChatAsync(DialogsUser, chatId, request, cancellationToken).ConfigureAwait(false);
        return Ok(chat);
    }

    [HttpDelete("{chatId:long}")]
    public async Task<IActionResult> Delete(long chatId, CancellationToken cancellationToken)
    {
        await _chats.DeleteChatAsync(DialogsUser, chatId, cancellationToken).ConfigureAwait(false);
        return NoContent();
    }

    [HttpPost("{chatId:long}/leave")]
    public async Task<IActionResult> Leave(long chatId, CancellationToken cancellationToken)
    {
        await _chats.LeaveChatAsync(DialogsUser, chatId, cancellationToken).ConfigureAwait(false);
        return NoContent();
    }

    [HttpGet("{chatId:long}/members")]
    public async Task<IActionResult> Members(long chatId, CancellationToken cancellationToken)
    {
        // Listing members passes Ks24Credentials too, while RemoveMember and SetRole below take
        // only the user and the route ids.
        var result = await _chats.GetMembersAsync(DialogsUser, Ks24Credentials, chatId, cancellationToken).ConfigureAwait(false);
        return Ok(result);
    }

    [HttpPost("{chatId:long}/members")]
    public async Task<IActionResult> AddMembers(long chatId, [FromBody] MembersRequest request, CancellationToken cancellationToken)
    {
        await _chats.AddMembersAsync(DialogsUser, Ks24Credentials, chatId, request, cancellationToken).ConfigureAwait(false);
        return NoContent();
    }

    [HttpDelete("{chatId:long}/members/{userId:long}")]
    public async Task<IActionResult> RemoveMember(long chatId, long userId, CancellationToken cancellationToken)
    {
        // Both the chat and the member come from the route. A non-numeric userId fails the long
        // constraint, so the route does not match and this action never runs.
        await _chats.RemoveMemberAsync(DialogsUser, chatId, userId, cancellationToken).ConfigureAwait(false);
        return NoContent();
    }

    [HttpPut("{chatId:long}/members/{userId:long}/role")]
    public async Task<IActionResult> SetRole(long chatId, long userId, [FromBody] MemberRoleRequest request, CancellationToken cancellationToken)
    {
        await _chats.SetMemberRoleAsync(DialogsUser, chatId, userId, request, cancellationToken).ConfigureAwait(false);
        return NoContent();
    }

    [HttpPut("{chatId:long}/settings")]
    public async Task<IActionResult> Settings(long chatId, [FromBody] MemberSettingsRequest request, CancellationToken cancellationToken)
    {
        await _chats.UpdateSettingsAsync(DialogsUser, chatId, request, cancellationToken).ConfigureAwait(false);
        return NoContent();
    }

    [HttpPost("{chatId:long}/read")]
    public async Task<IActionResult> Read(long chatId, [FromBody] ReadRequest request, CancellationToken cancellationToken)
    {
        // A read mark takes its chat from the route and everything else from the body. Delivery
        // marks, further down, carry no chat id in the route at all.
        await _chats.MarkReadAsync(DialogsUser, chatId, request, cancellationToken).ConfigureAwait(false);
        return NoContent();
    }

    [HttpPost("saved")]
    public async Task<IActionResult> Saved(CancellationToken cancellationToken)
    {
        // This action takes no chat id. The chat comes back from GetOrCreateSavedAsync, which is
        // given only DialogsUser.
        var chat = await _chats.GetOrCreateSavedAsync(DialogsUser, cancellationToken).ConfigureAwait(false);
        return Ok(chat);
    }

    [HttpPost("{chatId:long}/upload-folder")]
    public async Task<IActionResult> UploadFolder(long chatId, CancellationToken cancellationToken)
    {
        var id = await _chats.GetUploadFolderAsync(DialogsUser, Ks24Credentials, chatId, cancellationToken).ConfigureAwait(false);
        // The id is wrapped in an anonymous object, so the body is a JSON object with one property
        // instead of a bare value. Clients read the id by that property name.
        return Ok(new { uploadFolderId = id });
    }

    /// <summary>
    /// Although it is routed under chats, this action takes a document id and no chat id. The
    /// service gets only the user and the document id to produce the link.
    /// </summary>
    [HttpGet("documents/{documentId:long}/edit")]
    public async Task<IActionResult> EditLink(long documentId, CancellationToken cancellationToken)
    {
        var link = await _chats.GetEditLinkAsync(DialogsUser, documentId, cancellationToken).ConfigureAwait(false);
        // Wrapping the link as an object keeps the response a JSON object, even when the link is
        // null.
        return Ok(new { url = link });
    }

    [HttpPost("{chatId:long}/clear")]
    public async Task<IActionResult> Clear(long chatId, CancellationToken cancellationToken)
    {
        await _chats.ClearHistoryAsync(DialogsUser, chatId, cancellationToken).ConfigureAwait(false);
        return NoContent();
    }

    [HttpPost("{chatId:long}/topics")]
    public async Task<IActionResult> CreateTopic(long chatId, [FromBody] R7.Dialogs.Service.Models.CreateTopicRequest request, CancellationToken cancellationToken)
    {
        // A topic is created through the message service, not the chat service. A missing body
        // reaches the service as a null title because of the null-conditional.
        var msg = await _messages.CreateTopicAsync(DialogsUser, chatId, request?.Title, cancellationToken).ConfigureAwait(false);
        return Ok(msg);
    }

    [HttpPost("delivered")]
    public async Task<IActionResult> Delivered([FromBody] DeliveredRequest request, CancellationToken cancellationToken)
    {
        // There is no chat id in the route, so apart from the user, the service's only input is
        // the body.
        await _chats.MarkDeliveredAsync(DialogsUser, request, cancellationToken).ConfigureAwait(false);
        return NoContent();
    }

    [HttpPost("{chatId:long}/typing")]
    public async Task<IActionResult> Typing(long chatId, CancellationToken cancellationToken)
    {
        // Typing has no body and no result, so each call is a per-chat signal answered with 204.
        await _chats.TypingAsync(DialogsUser, chatId, cancellationToken).ConfigureAwait(false);
        return NoContent();
    }

    /// <summary>
    /// Сообщения чата с cursor-пагинацией.
    /// </summary>
    [HttpGet("{chatId:long}/messages")]
    public async Task<IActionResult> Messages(long chatId, [FromQuery] MessagesQuery query, CancellationToken cancellationToken)
    {
        // Paging values bind from the query string into MessagesQuery and are passed through
        // unchanged. Unlike the call history limit, no default is applied at this layer.
        var result = await _messages.GetMessagesAsync(DialogsUser, chatId, query, cancellationToken).ConfigureAwait(false);
        return Ok(result);
    }

    /// <summary>
    /// Отправить сообщение.
    /// </summary>
    [HttpPost("{chatId:long}/messages")]
    public async Task<IActionResult> Send(long chatId, [FromBody] SendMessageRequest request, CancellationToken cancellationToken)
    {
        var msg = await _messages.SendAsync(DialogsUser, Ks24Credentials, chatId, request, cancellationToken).ConfigureAwait(false);
        return Ok(msg);
    }

    [HttpGet("{chatId:long}/pins")]
    public async Task<IActionResult> Pins(long chatId, CancellationToken cancellationToken)
    {
        var pins = await _messages.GetPinnedAsync(DialogsUser, chatId, cancellationToken).ConfigureAwait(false);
        return Ok(pins);
    }

    [HttpDelete("{chatId:long}/pins")]
    public async Task<IActionResult> UnpinAll(long chatId, CancellationToken cancellationToken)
    {
        // This action works on the chat's pins as a whole, by chat id. Unpinning one message goes
        // through the messages controller with a message id.
        await _messages.UnpinAllAsync(DialogsUser, chatId, cancellationToken).ConfigureAwait(false);
        return NoContent();
    }

    [HttpPut("{chatId:long}/draft")]
    public async Task<IActionResult> Draft(long chatId, [FromBody] DraftRequest request, CancellationToken cancellationToken)
    {
        await _chats.SetDraftAsync(DialogsUser, chatId, request, cancellationToken).ConfigureAwait(false);
        return NoContent();
    }

    /// <summary>
    /// Сводка по медиа-разделам чата.
    /// </summary>
    [HttpGet("{chatId:long}/media/summary")]
    public async Task<IActionResult> MediaSummary(long chatId, CancellationToken cancellationToken)
    {
        var summary = await _messages.GetMediaSummaryAsync(DialogsUser, chatId, cancellationToken).ConfigureAwait(false);
        return Ok(summary);
    }

    /// <summary>
    /// Лента медиа-элементов чата.
    /// </summary>
    [HttpGet("{chatId:long}/media")]
    public async Task<IActionResult> Media(long chatId, [FromQuery] MediaQuery query, CancellationToken cancellationToken)
    {
        // Filters and paging for the media feed bind from the query string into MediaQuery. The
        // service result is returned as is.
        var items = await _messages.GetMediaAsync(DialogsUser, chatId, query, cancellationToken).ConfigureAwait(false);
        return Ok(items);
    }

    [HttpPost("{chatId:long}/call")]
    public async Task<IActionResult> Call(long chatId, [FromBody] CallRequest request, CancellationToken cancellationToken)
    {
        // Joining a chat's call uses ICallService, the same service interface the calls controller
        // uses for accept, decline and end. The connection result comes back with 200.
        var connection = await _calls.JoinAsync(DialogsUser, chatId, request, cancellationToken).ConfigureAwait(false);
        return Ok(connection);
    }
}
