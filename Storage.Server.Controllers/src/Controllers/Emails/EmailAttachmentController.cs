/*
 * Issues a one-day edit link for an email attachment and returns it together with the data needed
 * to open the file. GetRights checks through the email service that the caller can get the
 * attachment, then creates the link. MapEdit then reloads the attachment and fills in a JWT and
 * payload, computing them with the JWT manager when the link service returned none. A null
 * attachment lookup at either step ends in an ApiException with NotAcceptable.
 */
using Microsoft.AspNetCore.Authorization;
using Storage.Server.Common.Consts;
using Storage.Server.Common.Exceptions;
using Storage.Server.Contracts;
using Storage.Server.Contracts.Entities;
using Microsoft.AspNetCore.Mvc;
using Storage.Server.Services.AccessRights;
using Storage.Server.Services.Emails;
using Storage.Server.Services.Documents;
using System;
using Storage.Server.Contracts.Models;
using Storage.Server.Controllers.Common;

namespace Storage.Server.Controllers.Controllers.Emails
{
	[Authorize]
	[Route("api/v1/[controller]")]
    public class EmailAttachmentController : BaseController
	{
        private readonly IEmailService _emailService;
        private readonly ILinkService _linkService;
        private readonly IJwtManager _jwtManager;

        public EmailAttachmentController(
            IEmailService emailService,
            ILinkService linkService,
            IJwtManager jwtManager)
        {
            _emailService = emailService;
            _linkService = linkService;
            _jwtManager = jwtManager;
		}

		[HttpGet]
		[Route("GetRights")]
		public IActionResult GetRights(long id)
		{
			var currentUser = CurrentUser;
			
            var res = _emailService.GetMessageAttachment(id, currentUser);
            if (res == null)
            {
                throw new ApiException(ApiStatusCode.NotAcceptable, $"User does not have access right to entity {id}");
            }

			// Each call creates a new link with Edit access, a Day lifetime and an expiry one day
			// after the current UTC time.
			var linkItem = new LinkItem
			{
				EntityId = id,
				LifeTime = LinkLifeTimeType.Day,
                AccessType = AccessType.Edit,
				EntityType = EntityTypes.EmailAttachment,
				ExpirationDate = DateTime.UtcNow.AddDays(1)
			};

			var mapped = _linkService.CreateLink(linkItem, currentUser, context: GetApiContext());

			return MapEdit(id, linkItem, currentUser, mapped);
		}

		/// <summary>
		/// Reloads the attachment with the same access check, because only the id is passed in. Its
		/// file name and MIME type are needed for the payload and the document block.
		/// </summary>
		private IActionResult MapEdit(long id, LinkItem linkItem, User currentUser, LinkDataModel mapped)
        {
            var docVer = _emailService.GetMessageAttachment(id, currentUser);
            if (docVer == null)
            {
                throw new ApiException(ApiStatusCode.NotAcceptable, $"User does not have access right to entity {id}");
            }
            var attName = docVer.FileName;

			// Jwt and Payload start as the values returned by CreateLink. IsValidLicense is always
			// true in this response.
			var link = new LinkEditDocumentInfo
			{
				AccessType = linkItem.AccessType,
				EntityType = linkItem.EntityType,
				Uid = linkItem.VersionUid,
				Jwt = mapped.Jwt,
				Payload = mapped.Payload,
				IsValidLicense = true
			};

			// A blank Jwt from CreateLink is replaced by the pair from GetPayload: Item1 becomes
			// Jwt and Item2 becomes Payload.
			if (string.IsNullOrWhiteSpace(mapped.Jwt))
			{
				var docFormat = _jwtManager.GetPayload(docVer.FileName, docVer.MimeType, linkItem, currentUser, mapped);


				link.Jwt = docFormat.Item1;
				link.Payload = docFormat.Item2;
			}

            var userName = currentUser?.Contact.FirstName ?? "Anonymous";

            // After this branch, the firstName field holds the login, or "Anonymous" when there is
            // no user.
            if (currentUser == null)
                userName = "Anonymous";
            else
                userName = currentUser.Login;

			// The response carries four parts: userView, the edit info as linkItem, the CreateLink
			// result as link, and attachment metadata as document.
			return Ok(new
			{
				userView = new
				{
					userId = currentUser?.Id,
					firstName = userName,
					middleName = currentUser?.Contact.MiddleName,
					surName = currentUser?.Contact.Surname,
					login = currentUser?.Name
				},
				linkItem = link,
				link = mapped,
                document = new
                {
                    docVer.Id,
                    name = attName,
					ownerId = docVer.OwnerId,
                    fileId = docVer.FileId,
                    contentType = docVer.MimeType,
                    size = docVer.Size
                }
			});
		}
	}
}
