/*
 * Serves the mail API under api/v1/Email: folders, message lists and counters, sending and drafts,
 * revocation, labels, read and favorite flags, moves and deletes, attachments, snoozing, mailbox
 * accounts and settings, junk handling and mailbox migration. Each action reads the caller from
 * CurrentUser on the base controller and passes it, with the request data, to one of the injected
 * services, which does the work. The controller keeps no state of its own between calls, only the
 * services it was given. Actions that return a saved or listed UserEmail clear its Password before
 * responding. Migration actions do no work here: they publish the request on the bus and answer
 * 202 with a correlation id.
 */
using DevGroup.iCalendar.CalDav.Server;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;
using Microsoft.Extensions.Logging;
using Storage.HostBase;
using Storage.Server.Common.Exceptions;
using Storage.Server.Common.Extensions;
using Storage.Server.Contracts.Entities.Email;
using Storage.Server.Contracts.Helpers;
using Storage.Server.Contracts.Models;
using Storage.Server.Controllers.Common;
using Storage.Server.Controllers.Filters;
using Storage.Server.Dal.Emails.Entities;
using Storage.Server.Dal.Entities;
using Storage.Server.Services.Documents;
using Storage.Server.Services.Emails;
using Storage.Server.Services.Emails.Entities;
using Storage.Server.Services.Impl.Emails;
using Storage.Server.Services.Impl.Events;
using Storage.Server.Services.Impl.Mappings;
using Storage.Server.Services.Users;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Storage.Server.Common.Consts;
using Storage.Server.Contracts.Emails;
using SortMode = Storage.Server.Contracts.SortMode;
using Bsa.Msa.RabbitMq.Core.Interfaces;
using TORTELIO.Dialogs.Service.HttpApi;

namespace Storage.Server.Controllers.Controllers.Emails
{
	/// <summary>
	/// Authorize covers every action except CheckEmailByServer, which opts out with AllowAnonymous.
	/// The [controller] token resolves to the class name without its Controller suffix, so routes
	/// start at api/v1/Email.
	/// </summary>
	[Authorize]
	[Route("api/v1/[controller]")]
	public class EmailController : BaseController
	{
		#region Constructors

		/// <summary>
		/// All services here come from dependency injection. IEmailDraftsService,
		/// IEmailReadReceiptService and IEmailFolderAclService are not stored; the actions that
		/// need them take them per request through FromServices.
		/// </summary>
		public EmailController(IDavCalendarService davCalendarService, IEmailService emailService,
			IEmailFetchService emailFetchService, IEmailFolderService emailFolderService,
			IEmailMessageSnoozeService emailMessageSnoozeService,
			IEmailMessageRevokeService emailMessageRevokeService,
			IUserService userService, ISingleRmqBus bus,
			ILogger<EmailController> logger, IEmailMessageOutboxService emailMessageOutboxService, IEmailMessageService emailMessageService,
			IUserEmailService userEmailService)
		{
			_davCalendarService = davCalendarService;
			_emailService = emailService;
			_emailFetchService = emailFetchService;
			_emailFolderService = emailFolderService;
			_emailMessageSnoozeService = emailMessageSnoozeService;
			_emailMessageRevokeService = emailMessageRevokeService;
			_userService = userService;
			_bus = bus;
			_logger = logger;
			_emailMessageOutboxService = emailMessageOutboxService;
			_emailMessageService = emailMessageService;
			_userEmailService = userEmailService;
		}

		#endregion

		#region Private fields

		private readonly IDavCalendarService _davCalendarService;
		private readonly IEmailService _emailService;
		private readonly IEmailFetchService _emailFetchService;
		private readonly IEmailFolderService _emailFolderService;
		private readonly IEmailMessageSnoozeService _emailMessageSnoozeService;
		private readonly IEmailMessageRevokeService _emailMessageRevokeService;
		private readonly IUserService _userService;
		/// <summary>
		/// Only the three migration actions use the bus, and only to publish; no reply is awaited.
		/// </summary>
		private readonly ISingleRmqBus _bus;
		/// <summary>
		/// Only Credentials and GetSettings write to this logger.
		/// </summary>
		private readonly ILogger<EmailController> _logger;
		private readonly IEmailMessageOutboxService _emailMessageOutboxService;
		private readonly IEmailMessageService _emailMessageService;
		private readonly IUserEmailService _userEmailService;

		#endregion

		#region Getters

		[HttpGet, Route("Folders")]
		[ETagResponse]
		public ActionResult<List<EmailFolder>> Folders(long? id)
		{
			// The id query value is not passed on, so the tree depends only on the caller.
			var result = _emailFolderService.GetFoldersTree(CurrentUser);
			return Ok(result);
		}

		/// <summary>
		/// Изменение стадуса папки (видимость)
		/// </summary>
		[HttpPut, Route("FoldersStatus")]
		public IActionResult FoldersStatus(long id, EmailFolderStatus status)
		{
			_emailFolderService.UpdateStatus(id, status, CurrentUser);
			return Ok();
		}

		/// <summary>
		/// Определяет, какие письма могут быть отозваны для указанных получателей
		/// </summary>
		/// <param name="request">Запрос на проверку возможности отзыва писем</param>
		/// <returns>Список email-адресов получателей, которым письмо может быть отозвано</returns>
		[HttpPost, Route("CanRevokeMessage")]
		public IActionResult CanRevokeMessage([FromBody] RevokeEmailMessageRequest request)
		{
			if (request == null)
				return BadRequest("Request can't be null");

			// Unlike RevokeMessage, the recipient list is not checked here and reaches the service
			// exactly as sent.
			var result =
				_emailMessageRevokeService.CanRevokeEmailMessage(request.EmailMessageId, request.RecipientEmails,
					CurrentUser);
			return Ok(result);
		}

		/// <summary>
		/// Инициирует отзыв письма для указанных получателей
		/// </summary>
		/// <param name="request">Запрос на отзыв письма</param>
		/// <returns>Информация об отзыве письма</returns>
		[HttpPost, Route("RevokeMessage")]
		public IActionResult RevokeMessage([FromBody] RevokeEmailMessageRequest request)
		{
			if (request == null)
				return BadRequest("Request can't be null");

			// A revoke needs at least one recipient. The error text treats a null list and an
			// empty list the same way.
			if (!request.RecipientEmails.FastAny())
				return BadRequest("RecipientEmails can't be null or empty");

			var result = _emailMessageRevokeService.RevokeEmailMessage(request.EmailMessageId, request.RecipientEmails,
				CurrentUser);
			return Ok(result);
		}

		/// <summary>
		/// Возвращающает результат отзыва для указанных отправленных писем
		/// </summary>
		/// <param name="request">Запрос на получение информации об отзыве письма</param>
		/// <returns>Список информации об отзыве письма</returns>
		[HttpPost, Route("RevokeResults")]
		public IActionResult GetRevokeEmailMessageResults([FromBody] GetRevokeEmailMessageResultsRequest request)
		{
			if (request == null)
				return BadRequest("Request can't be null");

			// Results are asked for a batch of sent messages at once, so an empty id list is
			// refused before the service call.
			if (!request.EmailMessageIds.FastAny())
				return BadRequest("EmailMessageIds can't be null or empty");

			var result = _emailMessageRevokeService.GetRevokeEmailMessageResults(request.EmailMessageIds, CurrentUser);
			return Ok(result);
		}

		[HttpGet, Route("Messages")]
		public IActionResult Messages(long? folderId, long? emailId,
			int offset = 0, int size = 30, string orderField = null,
			int? sortOrder = null, string query = null, bool withoutHtmlBody = false)
		{
			// Builds one request from the query string. With folderId=5 and no emailId, FolderIds
			// is [5], FolderId is 5 and UserEmailIds is null. A sortOrder that is missing or equal
			// to 1 gives Ascending; any other value, such as 0 or 2, gives Descending.
			var request = new GetEmailByEmailIdMessageRequest
			{
				User = CurrentUser,
				FolderIds = folderId == null ? null : [folderId.Value],
				FolderId = folderId,
				UserEmailIds = emailId == null ? null : [emailId.Value],
				Offset = offset,
				Size = size,
				SortOrderField = orderField,
				SortOrder = sortOrder == null || sortOrder == 1 ? SortMode.Ascending : SortMode.Descending,
				IsApi = true,
				WithoutHtmlBody = withoutHtmlBody
			};

			// A search swaps FolderIds for an empty collection and attaches the query, while
			// FolderId keeps the single folder value. The service therefore sees both the search
			// text and the original folder.
			if (!string.IsNullOrEmpty(query))
			{
				request.FolderIds = [];
				request.SearchContext = new SearchEmailContext { Query = query };
			}

			// Runs before GetMessages, so whatever revoke refresh this request triggers is done
			// before the page of messages is read.
			_emailFetchService.RefreshRevokeMessagesInFolder(request);

			var result = _emailService.GetMessages(request);
			return Ok(result);
		}

		[HttpGet, Route("Errors")]
		public IActionResult GetErrors(long emailId,
			int offset = 0, int size = 30, SortMode sortMode = SortMode.Descending)
		{
			// Defaults give the newest 30 errors first: offset 0, size 30, Descending.
			var result = _emailService.GetErrors(emailId, offset, size, sortMode, CurrentUser);
			return Ok(result);
		}

		[HttpGet, Route("GetChildrenMessages")]
		public IActionResult GetChildrenMessages(long id)
		{
			// Looks up one message by its internal id, passing false as the third argument. The
			// child list comes from what the service returns for that message.
			var result = _emailMessageService.GetMessage(id, CurrentUser, false);
			return Ok(result);
		}

		[HttpPost, Route("Counters")]
		public IActionResult Counters([FromBody] GetEmailMessageRequest request)
		{
			if (request == null)
				return BadRequest("Request can not be null or empty");
			// Any User sent in the body is overwritten with the caller before counting.
			request.User = CurrentUser;
			var result = _emailService.GetCounters(request);
			return Ok(result);
		}

		[HttpPost, Route("Messages")]
		public IActionResult Messages([FromBody] GetEmailByEmailIdMessageRequest request)
		{
			if (request == null)
				return BadRequest("Request can not be null or empty");

			// The POST form is marked as an API call and tied to the caller just like the GET
			// form, whatever the body says.
			request.IsApi = true;
			request.User = CurrentUser;
			// An omitted Size arrives as 0 because the property is an int. It is then raised to
			// 30, matching the GET default. Negative sizes pass through unchanged.
			if (request.Size == 0)
				request.Size = 30;

			_emailFetchService.RefreshRevokeMessagesInFolder(request);

			var result = _emailService.GetMessages(request);
			return Ok(result);
		}

		#endregion

		#region Send attachment

		[HttpPost, Route("Send")]
		public IActionResult Send([FromBody]EmailMessage message,
			[FromServices]IEmailDraftsService outbox)
		{
			if (message == null)
				return BadRequest("Message can not be null ");

			// Sending goes through the drafts service resolved for this request, not through the
			// outbox service held in a field.
			var result = outbox.Send(message, CurrentUser);
			return Ok(result);
		}

		#endregion

		#region SaveDraft attachment

		[HttpPost, Route("SaveDraft")]
		public IActionResult SaveDraft([FromBody] EmailMessage message,
			 [FromHeader(Name = "X-TORTELIO-IsCloseDraft")] bool isCloseDraft,
			[FromServices] IEmailDraftsService outbox)
		{
			// Throws ArgumentNullException if injection yields no service. The isCloseDraft flag
			// comes from a request header; when that header is absent, model binding leaves it
			// false.
			ArgumentNullException.ThrowIfNull(outbox);

			if (message == null)
				return BadRequest("Message can not be null");

			var result = outbox.SaveDraft(message, CurrentUser, isCloseDraft);
			return Ok(result);
		}

		#endregion

		#region SaveTemplate attachment

		[HttpPost, Route("SaveTemplate")]
		public IActionResult SaveTemplate([FromBody] EmailMessage message, [FromServices] IEmailDraftsService emailDraftsService)
		{
			// Same guard as SaveDraft. A template is stored with no close flag.
			ArgumentNullException.ThrowIfNull(emailDraftsService);

			if (message == null)
				return BadRequest("Message can not be null");

			var result = emailDraftsService.SaveTemplate(message, CurrentUser);
			return Ok(result);
		}

		#endregion

		#region CancelSend attachment

		[HttpPut, Route("CancelSend")]
		public IActionResult CancelSend(long messageId)
		{
			// Cancel and schedule both act on an existing outgoing message by its id and return
			// only a status code.
			_emailMessageOutboxService.CancelSend(messageId, CurrentUser);
			return Ok();
		}

		#endregion

		#region ScheduleEmailSent attachment

		[HttpPut, Route("ScheduleEmailSent")]
		public IActionResult ScheduleEmailSent(long messageId, DateTime scheduledDate)
		{
			// scheduledDate is bound from the query string and handed over without any conversion
			// here.
			_emailMessageOutboxService.ScheduleEmailSent(messageId, scheduledDate, CurrentUser);
			return Ok();
		}

		#endregion

		#region SaveToDisk

		[HttpGet, Route("SaveToDisk")]
		public IActionResult SaveToDisk(long folderId, long messageId,
			string fileName, long? directoryId = null)
		{
			// A GET that writes a file. A null directoryId leaves the choice of target directory
			// to the service, and the stored file is returned.
			var file = _emailService.SaveToDisk(folderId,
				messageId, CurrentUser, fileName, directoryId);
			return Ok(file);
		}

		#endregion

		#region Label attachment

		[HttpPost, Route("Label")]
		public IActionResult Label([FromBody] MassEmailOperation request)
		{
			// The bulk form applies every LabelIds entry to every Ids entry within FolderId.
			// Enabled chooses whether the labels are added or removed.
			var result = _emailService.UpdateLabels(request.LabelIds,
				request.Ids, request.FolderId, CurrentUser, request.Enabled);
			return Ok(result);
		}

		/// <summary>
		/// Добавить или удалить тэг для письма
		/// </summary>
		[HttpGet, Route("Label")]
		public IActionResult Label(long folderId, long messageId,
			long id, bool enable = true)
		{
			// The single form wraps one label and one message in one-element arrays, so both
			// routes share one service method.
			var result = _emailService.UpdateLabels(new[] { id },
				new[] { messageId }, folderId, CurrentUser, enable);
			return Ok(result);
		}

		#endregion

		#region Read attachment

		[HttpGet, Route("MarkAsRead")]
		public IActionResult MarkAsRead(long folderId, bool wasRead = true, long? id = null)
		{
			// With no id, null is passed instead of a list, so the service decides which messages
			// of the folder are affected. With id=12 the list is [12].
			var result = _emailMessageService.MarkAsRead(id == null
				? null
				: new[] { id.Value }, folderId, CurrentUser, wasRead);
			return Ok(result);
		}

		[HttpPost, Route("MarkAsRead")]
		public IActionResult MarkAsRead([FromBody] MassEmailOperation request)
		{
			// The bulk form takes its ids, folder and read flag from the body.
			var result = _emailMessageService.MarkAsRead(request.Ids,
				request.FolderId, CurrentUser, request.WasRead);
			return Ok(result);
		}

		#endregion

		#region Favorite attachment

		[HttpGet, Route("MarkAsFavorite")]
		public IActionResult MarkAsFavorite(long folderId, long id, bool isFavorite = true)
		{
			// Same pattern as Label: the GET form wraps one id, and the POST form passes the
			// body's list and flag.
			var result = _emailService.MarkAsFavorite(new[] { id },
				folderId, CurrentUser, isFavorite);
			return Ok(result);
		}

		[HttpPost, Route("MarkAsFavorite")]
		public IActionResult MarkAsFavorite([FromBody] MassEmailOperation request)
		{
			var result = _emailService.MarkAsFavorite(request.Ids,
				request.FolderId, CurrentUser, request.IsFavorite);
			return Ok(result);
		}

		#endregion

		#region Rename attachment

		[HttpPut, Route("RenameFolder")]
		public IActionResult RenameFolder(long id, string name)
		{
			// The service returns the renamed folder result, which is sent back as is.
			var result = _emailFolderService.Rename(id, name, CurrentUser);
			return Ok(result);
		}

		#endregion

		#region Move

		[HttpGet, Route("MoveMessage")]
		public IActionResult MoveMessage(long fromId, long toId, long externalId)
		{
			// The GET form identifies the message by its external id, so it uses MoveMessage
			// rather than MoveMessageNew.
			var result = _emailService.MoveMessage(fromId, toId, [externalId], CurrentUser);
			return Ok(result);
		}

		[HttpPost, Route("MoveMessage")]
		public IActionResult MoveMessage([FromBody] MassEmailOperation request)
		{
			// The service method depends on which ids were sent. If Ids has items, MoveMessageNew
			// handles internal ids, even when ExternalIds is also set. Otherwise, if ExternalIds
			// has items, MoveMessage handles external ids. If neither has items, MoveMessageNew
			// receives Ids as sent.
			var result = false;

			if (request.Ids.FastAny())
			{
				result = _emailService.MoveMessageNew(request.FromId, request.ToId, request.Ids, CurrentUser);
			}
			else if (request.ExternalIds.FastAny())
			{
				result = _emailService.MoveMessage(request.FromId, request.ToId, request.ExternalIds, CurrentUser);
			}
			else
			{
				result = _emailService.MoveMessageNew(request.FromId, request.ToId, request.Ids, CurrentUser);
			}

			return Ok(result);
		}
		[HttpPost, Route("Messages/{id}/ReadReceipt")]
		public async Task<IActionResult> SendReadReceipt(long id, [FromServices] IEmailReadReceiptService receiptService, CancellationToken ct)
		{
			// The CancellationToken parameter is bound to the request-aborted token, so a client
			// disconnect can stop the receipt send.
			var result = await receiptService.SendReadReceiptAsync(id, CurrentUser, ct);
			return Ok(result);
		}

		[HttpGet, Route("Messages/{id}/JunkScore")]
		public IActionResult GetJunkScore(long id)
		{
			var value = _emailService.GetJunkScore(id, CurrentUser);
			// The score is wrapped in ApiDataResponse so the response carries an object envelope
			// rather than a bare number.
			return Ok(new ApiDataResponse<double>(value));
		}

		[HttpGet, Route("Messages/{id}/Source")]
		public IActionResult GetMessageSource(long id)
		{
			var source = _emailMessageService.GetSource(id, CurrentUser);
			// A null source gives 404. Otherwise the raw message is served as UTF-8 plain text.
			if (source == null)
				return NotFound();

			return File(source, "text/plain; charset=utf-8");
		}
		#endregion

		#region Sharing (folder ACL)

		[HttpGet, Route("Folders/{folderId}/Acl")]
		public IActionResult GetFolderAcl(long folderId, [FromServices] IEmailFolderAclService aclService)
		{
			// The ACL service is resolved per request. The folder id comes from the route.
			var result = aclService.Get(folderId, CurrentUser);
			return Ok(result);
		}
		
		[HttpPut, Route("Folders/{folderId}/Acl")]
		public IActionResult SetFolderAcl(long folderId, 
			[FromBody] SetFolderAccessRequest request,
			[FromServices] IEmailFolderAclService aclService)
		{
			// The whole body is required. Identifier and Rights are then passed on without further
			// checks here.
			if (request == null)
				return BadRequest("Request body is required");

			var result = aclService.Set(folderId, request.Identifier, request.Rights, CurrentUser);
			return Ok(result);
		}

		#endregion

		#region RunFilter

		[HttpPost, Route("RunFilter")]
		public IActionResult RunFilter([FromBody] EmailSettingsFilter request)
		{
			// The folder comes from the filter's own FolderId. The whole filter object is passed
			// as well.
			_emailService.RunFilter(request.FolderId, request, CurrentUser);
			return Ok();
		}

		#endregion

		#region Move

		[HttpGet, Route("MoveFolder")]
		public IActionResult MoveFolder(long movingId, long toId)
		{
			// Moves the folder movingId under toId and returns the service result.
			var result = _emailFolderService.MoveFolder(movingId, toId, CurrentUser);
			return Ok(result);
		}

		#endregion

		#region Create

		[HttpGet, Route("Create")]
		public IActionResult Create(string name, long? parentId = null, long? userEmailId = null)
		{
			// Null parentId and userEmailId are passed through, so the service decides where a
			// folder without them is placed.
			var result = _emailFolderService.Create(name, parentId, userEmailId, CurrentUser);
			return Ok(result);
		}

		

		#endregion

		#region Attachment

		[HttpGet, Route("Attachments")]
		public IActionResult Attachments(long externalId, string fileName, long folderId = 0, long id = 0)
		{

			// Reads CurrentUser once so the lookup and the fetch use the same user object.
			var currentUser = CurrentUser;

			// An id of 0 means the caller sent only a folder and an external id. For example,
			// folderId=3 and externalId=120 resolve through GetMessageId(3, 120, userId). A
			// non-zero id skips this lookup.
			if (id == 0L)
			{
				id = _emailMessageService.GetMessageId(folderId, externalId, currentUser.Id);
			}

			// Covers both an unresolved lookup and an explicit id=0, since either way there is no
			// message to read.
			if (id == 0)
				return NotFound();

			var attachment = _emailMessageService.GetAttachments(id, folderId, currentUser, fileName);

			if (attachment == null)
				return NotFound($"folderId:{folderId};{externalId}:externalId;fileName:{fileName}");

			// FileDownloadName makes the file download under its stored name. Range processing
			// lets clients ask for byte ranges, for example to resume a download.
			var result = new FileStreamResult(attachment.Stream, attachment.MimeType)
			{
				FileDownloadName = attachment.FileName,
				EnableRangeProcessing = true
			};
			
			AddSecurePolicy();

			return result;
		}

		#endregion

		#region GetEvent

		[HttpGet, Route("GetEvent")]
		public IActionResult LinkEvent(long folderId, long externalId, string fileName)
		{

			var currentUser = CurrentUser;
			var messageId = _emailMessageService.GetMessageId(folderId, externalId, currentUser.Id);

			// A missing message raises ApiException with NotFound instead of returning NotFound,
			// so the error goes through whatever handles ApiException.
			if (messageId == 0L)
			{
				throw new ApiException(ApiStatusCode.NotFound, $"Message not found {folderId} {externalId}");
			}

			var attachment = _emailMessageService.GetAttachments(messageId, folderId, currentUser, fileName);

			if (attachment == null)
				return NotFound($"folderId:{folderId};{externalId}:externalId;fileName:{fileName}");

			// The attachment stream is parsed as an iCalendar request for the caller. Only the
			// mapped event is returned, not the file itself.
			var icsRequest = _davCalendarService.GetRequestFromIcs(attachment.Stream, currentUser);
			var result = icsRequest.Event.Map();
			
			return Ok(result);
		}

		#endregion

		#region Message

		[HttpGet, Route("GetMessage")]
		public IActionResult GetMessage(long folderId = 0, long? externalId = null, long? id = null)
		{
			// Any of id, externalId and folderId may be left at its default. The service decides
			// which of them identify the message.
			var result = _emailMessageService.GetMessage(id, externalId, folderId, CurrentUser);
			return Ok(result);
		}

		#endregion

		#region Delete attachment

		[HttpDelete, Route("Delete")]
		public IActionResult Delete(long folderId, long externalId)
		{
			// Deletes one message by its external id, wrapped in a one-element list.
			var result = _emailService.DeleteUids([externalId], folderId, CurrentUser);
			return Ok(result);
		}

		[HttpPut, Route("Folders/order")]
		public IActionResult SetFoldersOrder([FromBody] List<ItemOrder> folderOrderMapping)
		{
			// The list of ItemOrder entries is passed whole, and nothing is returned.
			_emailFolderService.SetFoldersOrder(folderOrderMapping, CurrentUser);
			return Ok();
		}

		/// <summary>
		/// The long route constraint means a non-numeric sendItemId does not match this route at
		/// all.
		/// </summary>
		[HttpDelete, Route("Errors/{sendItemId:long}")]
		public IActionResult DeleteError(long sendItemId)
		{
			_emailService.DeleteError(sendItemId, CurrentUser);
			return Ok();
		}

		[HttpGet, Route("Errors/{sendItemId:long}/Edit")]
		public IActionResult ReopenError(long sendItemId)
		{
			// Reopens a failed send by its item id and returns the service result.
			var result = _emailService.ReopenError(sendItemId, CurrentUser);
			return Ok(result);
		}

		[HttpDelete, Route("Clear")]
		public IActionResult Clear(long folderId)
		{
			// Blocks the request thread until the asynchronous clear finishes. ClearFolder below
			// does the same work asynchronously under a different route.
			_emailService.ClearFolderAsync(folderId, CurrentUser).GetAwaiter().GetResult();
			return Ok();
		}

		[HttpDelete, Route("folder/{folder-id:long}/messages")]
		public async Task<IActionResult> ClearFolder([FromRoute(Name = "folder-id")] long folderId)
		{
			await _emailService.ClearFolderAsync(folderId, CurrentUser).ConfigureAwait(false);
			return Ok();
		}

		[HttpPost, Route("Delete")]
		public IActionResult Delete([FromBody] MassEmailOperation request)
		{
			// External ids take priority. If ExternalIds is empty, the internal Ids are used, even
			// when Ids is empty too.
			if (request.ExternalIds.FastAny())
			{
				var result = _emailService.DeleteUids(request.ExternalIds, request.FolderId, CurrentUser);
				return Ok(result);
			}
			else
			{
				var result = _emailService.Delete(request.Ids, request.FolderId, CurrentUser);
				return Ok(result);
			}
		}

		[HttpDelete, Route("DeleteFolder")]
		public IActionResult DeleteFolder(long folderId)
		{
			// Deleting the folder and deleting the mailbox account are separate calls to separate
			// services.
			var result = _emailFolderService.Delete(folderId, CurrentUser);
			return Ok(result);
		}

		[HttpDelete, Route("DeleteUserEmail")]
		public IActionResult DeleteUserEmail(long emailId)
		{
			_userEmailService.DeleteUserEmail(emailId, CurrentUser);
			return Ok();
		}

		#endregion

		#region Snooze

		[HttpPost, Route("Snooze")]
		public IActionResult Snooze([FromBody] EmailMessageSnoozeRequest request)
		{
			// A snooze must name at least one message. The rest of the request, such as its
			// timing, is left to the service.
			if (request == null)
				return BadRequest("Request can not be null or empty");

			if (!request.MessageIds.FastAny())
				return BadRequest("At least one message must be selected");

			_emailMessageSnoozeService.Snooze(request, CurrentUser);

			return Ok();
		}

		[HttpPut, Route("Unsnooze")]
		public IActionResult Unsnooze(long messageId)
		{
			// Unsnoozing takes one message id from the query.
			_emailMessageSnoozeService.Unsnooze(messageId, CurrentUser);

			return Ok();
		}

		#endregion

		#region SendingStatus

		[HttpGet, Route("messages/{messageId}/sending-status")]
		public IActionResult GetSendingStatus(long messageId)
		{
			// Returns the sending status the service reports for this message.
			var sendingStatus = _emailService.GetSendingStatus(messageId, CurrentUser);
			return Ok(sendingStatus);
		}

		#endregion

		#region Snoozed Messages

		[HttpGet, Route("SnoozedMessages")]
		public IActionResult SnoozedMessages(long userEmailId)
		{
			// Lists the caller's snoozes for one mailbox.
			var snoozedMessages = _emailMessageSnoozeService.GetSnoozesByUser(userEmailId, CurrentUser);

			return Ok(snoozedMessages);
		}

		#endregion

		#region Settings

		[HttpPost, Route("Credentials")]
		public IActionResult Credentials([FromBody] UserEmailCredentialsRequest request)
		{
			// The mailbox id must be positive, so 0 or a negative id is refused before any lookup.
			if (request == null || request.UserEmailId <= 0)
				return BadRequest("Request can not be null or empty");

			var data = _userEmailService.GetOwnCredentials(request.UserEmailId, CurrentUser);

			// Ответ содержит пароль почтового ящика - запрещаем кеширование на промежуточных узлах.
			Response.Headers["Cache-Control"] = "no-store";

			// Only the user and mailbox ids are logged, never the returned credentials.
			_logger.LogInformation(
				"Выданы данные входа в почтовый ящик. UserId={UserId}; UserEmailId={UserEmailId}",
				CurrentUser?.Id,
				request.UserEmailId);

			return Ok(data);
		}

		[HttpGet, Route("Items")]
		public IActionResult Emails([FromQuery] long? userId = null)
		{
			var user = CurrentUser;
			// A non-admin may ask only for their own id. User 7 asking for userId=9 gets 406,
			// while asking for 7 reloads user 7 through the user service. An id that matches no
			// user gives 400.
			if (userId.HasValue)
			{
				if (!user.IsAdmin() && user.Id != userId.Value)
					return StatusCode(406);

				user = _userService.GetByIds([userId.Value]).FirstOrDefault();
				if (user == null)
					return BadRequest("User not founded");
			}

			var result = _userEmailService.GetSharedEmails(user);
			// Each listed account has its password and server Json cleared before serialization,
			// so neither reaches the client.
			result.ForEach(x =>
			{
				x.Password = null;
				if (x.EmailServer != null)
					x.EmailServer.Json = null;
			});

			return Ok(result);
		}

		[HttpPost, Route("SaveUserEmail")]
		public IActionResult SaveUserEmail([FromBody] UserEmail email)
		{
			// An explicit null body throws, which differs from SaveEmail's 400 response.
			ArgumentNullException.ThrowIfNull(email);

			// The id is reset to 0 so a client-sent id is not passed to the service. The address
			// is lower-cased. UserId stays as sent, and IsLink is true, whereas SaveEmail forces
			// UserId to the caller and sets IsLink false.
			email.Id = 0;
			email.Email = email.Email?.ToLowerInvariantLocal();
			
			email = _emailService.Save(new SaveEmailRequest
			{
				Email = email,
				User = CurrentUser,
				IsLink = true
			});
			
			email.Password = null;
			if (email.EmailServer != null)
				email.EmailServer.Json = null;

			return Ok(email);
		}

		[HttpPut, Route("LinkUserToEmail")]
		public IActionResult LinkUserToEmail(string password)
		{
			_emailService.SaveLink(password, CurrentUser);

			return Ok();
		}

		[HttpGet, Route("SaveUserEmail")]
		public IActionResult SaveUserEmail(string email,
			string password, long? userId = null)
		{
			// Checks run in order: empty email, then null password, then length. "abc12345" (8
			// characters) passes, and "abc1234" (7) is refused.
			if (string.IsNullOrEmpty(email))
				return BadRequest("email");
			if (password == null)
				return BadRequest("password");
			if (password.Length < 8)
				return BadRequest("password less than 8 chars");

			// A missing userId becomes 0 on the new account.
			var userEmail = new UserEmail
			{
				Email = email.ToLowerInvariantLocal(),
				Password = password,
				UserId = userId ?? 0
			};

			var result = _emailService.Save(new SaveEmailRequest
			{
				Email = userEmail,
				User = CurrentUser,
				IsLink = true
			});

			result.Password = null;
			if (result.EmailServer != null)
				result.EmailServer.Json = null;

			return Ok(result);
		}

		[HttpPost, Route("SaveEmail")]
		public IActionResult SaveEmail([FromBody] UserEmail email)
		{
			if (email == null)
				return BadRequest("email");

			// The account is always bound to the caller here, whatever UserId the body carried.
			email.Id = 0;
			email.Email = email.Email?.ToLowerInvariantLocal();
			email.UserId = CurrentUser.Id;
			
			email = _emailService.Save(new SaveEmailRequest
			{
				Email = email,
				User = CurrentUser,
				IsLink = false
			});

			email.Password = null;
			if (email.EmailServer != null)
				email.EmailServer.Json = null;

			return Ok(email);
		}
		[HttpGet, Route("CheckEmailByServer"), AllowAnonymous]
		public IActionResult CheckEmailByServer([FromQuery]string email, int customerId, long? serverId = null)
		{
			// Anonymous callers reach this action. A missing email throws ArgumentNullException
			// rather than returning 400. A missing customerId binds as 0.
			ArgumentNullException.ThrowIfNull(email);

			var result = _emailService.CheckEmailByServer(email.ToLowerInvariantLocal(), customerId, serverId);
			return Ok(new ApiDataResponse<EmailExistsStatus>(result));
		}

		[HttpPost, Route("CheckExistsEmail")]
		public IActionResult CheckExistsEmail([FromBody] UserEmail email)
		{
			ArgumentNullException.ThrowIfNull(email);

			email.Id = 0;
			email.Email = email.Email?.ToLowerInvariantLocal();
			// The returned server is replaced by a new object carrying only Id and Name, so no
			// other server fields are returned.
			email = _emailService.CheckExistsEmail(email, CurrentUser);
			email.Password = null;
			if (email.EmailServer != null)
				email.EmailServer = new EmailServer { Id = email.EmailServer.Id, Name = email.EmailServer.Name };
			return Ok(email);
		}

		[HttpPost, Route("SaveExistsUserEmail")]
		public IActionResult SaveExistsUserEmail([FromBody] UserEmail email)
		{
			ArgumentNullException.ThrowIfNull(email);

			email.Id = 0;
			email.Email = email.Email?.ToLowerInvariantLocal();
			// Only Password is cleared on the result. EmailServer is returned as the service gave
			// it.
			email = _emailService.SaveExists(email, CurrentUser);
			email.Password = null;
			return Ok(email);
		}

		[HttpPost, Route("Settings")]
		public IActionResult SaveSettings([FromBody] EmailSettingsItem item)
		{
			if (item == null)
				return BadRequest("Value can not be null");

			// The caller and the settings item are passed as they are, and the service result is
			// returned.
			var result = _emailService.SaveSettings(CurrentUser, item);
			return Ok(result);
		}

		[HttpGet, Route("Settings")]
		public IActionResult GetSettings(long? userEmailId = null, bool returnAll = false)
		{
			// The IsEnabled check skips building the log arguments when Information logging is
			// off.
			if (_logger.IsEnabled(LogLevel.Information))
			{
				_logger.LogInformation(
					"Email settings requested. UserId={UserId}; UserEmailId={UserEmailId}; ReturnAll={ReturnAll}",
					CurrentUser?.Id,
					userEmailId,
					returnAll);
			}

			// With no mailbox id, every settings item of the caller is loaded. If returnAll is
			// false, only the first item is returned. When there are none, Ok(null) becomes a 204
			// response under ASP.NET Core's default formatters.
			if (userEmailId == null)
			{
				var items = _emailFolderService.GetSettings(CurrentUser);
				if (returnAll)
				{
					return Ok(items);
				}
				return Ok(items.FirstOrDefault());
			}
			else
			{
				var item = _emailFolderService.GetSettings(CurrentUser, userEmailId.Value);
				return Ok(item);
			}
		}

		#endregion

		#region Junk

		/// <summary>
		/// Отметить письмо как спам / не спам.
		/// </summary>
		[HttpPost, Route("Junk/Train")]
		public IActionResult TrainJunk([FromBody] JunkTrainRequest request)
		{
			if (request == null)
				return BadRequest("Request can not be null or empty");

			// The request is passed whole, and nothing is returned.
			_emailService.TrainJunk(request, CurrentUser);
			return Ok();
		}

		/// <summary>
		/// Блок-лист адресов ящика.
		/// </summary>
		[HttpGet, Route("Settings/BlockedSenders")]
		public IActionResult GetBlockedSenders(long userEmailId)
		{
			// The mailbox comes from the query, and the list is for that mailbox and caller.
			var result = _emailService.GetBlockedSenders(userEmailId, CurrentUser);
			return Ok(result);
		}

		[HttpPost, Route("Settings/BlockedSenders")]
		public IActionResult AddBlockedSender(long userEmailId, [FromBody] EmailBlockedSenderRequest request)
		{
			if (request == null)
				return BadRequest("Request can not be null or empty");

			// Only the Email field of the body is used.
			var result = _emailService.AddBlockedSender(userEmailId, request.Email, CurrentUser);
			return Ok(result);
		}

		[HttpDelete, Route("Settings/BlockedSenders/{id:long}")]
		public IActionResult DeleteBlockedSender(long userEmailId, long id)
		{
			// The entry id comes from the route and the mailbox id from the query.
			var result = _emailService.DeleteBlockedSender(userEmailId, id, CurrentUser);
			return Ok(result);
		}

		[HttpPost, Route("ChangePassword")]
		public IActionResult ChangePassword([FromBody] ChangeEmailPasswordRequest request)
		{
			// The request is passed without a null check, and nothing is returned.
			_emailService.ChangeEmailPassword(request, CurrentUser);
			return Ok();
		}

		[HttpPost, Route("CheckUserEmail/{id:long}")]
		public IActionResult CheckUserEmail(long id)
		{
			// The bool result is wrapped in ApiDataResponse.
			var result = _emailService.CheckUserEmail(id, CurrentUser);
			return Ok(new ApiDataResponse<bool>(result));
		}

		#endregion

		[HttpPost, Route("Migrate")]
		public IActionResult Migrate([FromBody] MigrateImapMailboxMessage request)
		{
			// The null-conditional operators also cover a missing body, so a null request gets 400
			// here.
			if (request?.Source == null || request?.Destination == null)
				return BadRequest("Source and destination mailbox settings are required");

			// An IMAP endpoint needs a non-blank server and a non-zero port. Port 0 is treated as
			// unset.
			if (string.IsNullOrWhiteSpace(request.Source?.Server) || request.Source.Port == 0)
				return BadRequest("Source IMAP server configuration is invalid");

			if (string.IsNullOrWhiteSpace(request.Destination.Server) || request.Destination.Port == 0)
				return BadRequest("Destination IMAP server configuration is invalid");

			// A missing id becomes a new Guid in "N" format: 32 hex digits without hyphens.
			if (string.IsNullOrEmpty(request.CorrelationId))
				request.CorrelationId = Guid.NewGuid().ToString("N");

			// Publishes and returns at once with 202. The correlation id is the only handle the
			// caller gets for following the migration.
			_bus.Publish(request);

			return Accepted(new ApiDataResponse<string>(request.CorrelationId));
		}

		[HttpPost, Route("MigrateOrganization")]
		public IActionResult MigrateOrganization([FromBody] MigrateOrganizationMailboxesMessage request)
		{
			if (request == null)
				return BadRequest("Request can not be null or empty");

			// Both CustomerId and EmailServerId must be positive, so 0 counts as missing.
			if (request.CustomerId <= 0)
				return BadRequest("CustomerId is required");

			if (request.EmailServerId <= 0)
				return BadRequest("EmailServerId is required");

			if (string.IsNullOrEmpty(request.CorrelationId))
				request.CorrelationId = Guid.NewGuid().ToString("N");

			_bus.Publish(request);

			return Accepted(new ApiDataResponse<string>(request.CorrelationId));
		}

		/// <summary>
		/// Same checks and publish flow as MigrateOrganization, but with a different message type
		/// on the bus.
		/// </summary>
		[HttpPost, Route("MigrateOrganizationToKs")]
		public IActionResult MigrateOrganizationToKs([FromBody] MigrateOrganizationToIntegratedMailboxesMessage request)
		{
			if (request == null)
				return BadRequest("Request can not be null or empty");

			if (request.CustomerId <= 0)
				return BadRequest("CustomerId is required");

			if (request.EmailServerId <= 0)
				return BadRequest("EmailServerId is required");

			if (string.IsNullOrEmpty(request.CorrelationId))
				request.CorrelationId = Guid.NewGuid().ToString("N");

			_bus.Publish(request);

			return Accepted(new ApiDataResponse<string>(request.CorrelationId));
		}

		[HttpPost, Route("ChangeEmail")]
		public IActionResult ChangeEmail([FromBody] ChangeEmailRequest request)
		{
			// A null body throws ApiException with BadRequest and the numeric code shown, instead
			// of returning a plain BadRequest result.
			if (request == null)
				throw new ApiException(ApiStatusCode.BadRequest, 51012);

			_emailService.ChangeEmail(request, CurrentUser);
			return Ok();
		}

		/// <summary>
		/// Получить превью-представления для аттачментов письма.
		/// </summary>
		/// <param name="attachmentIds">Идентификаторы аттачментов.</param>
		[HttpPost, Route("AttachmentPreviews")]
		public async Task<IActionResult> GetPreviewAttachments([FromBody] List<long> attachmentIds)
		{
			// ConfigureAwait(false) lets the continuation run without the captured context. The
			// ids are passed as sent.
			var result = await _emailMessageService.GetPreviewAttachments(attachmentIds, CurrentUser)
				.ConfigureAwait(false);
			return Ok(result);
		}
	}
}
