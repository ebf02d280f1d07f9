/*
 * Serves api/v1/Support: anonymous feedback submission, a feedback listing for super-admins, and
 * file upload that also works for anonymous callers. Every text field of a feedback passes through
 * the XSS protection service before saving, and the client IP is always taken from the connection.
 * Files uploaded anonymously are owned by id -1, forced to Public, and recorded with the caller's
 * IP in SupportUploadTracker. A later feedback may list a file id only if the current user owns
 * that file or it is an anonymous upload recorded from the same IP, so the upload must come before
 * the feedback that cites it, from the same address.
 */
using System.Linq;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Http.Extensions;
using Microsoft.AspNetCore.Mvc;
using Storage.Server.Contracts.Models;
using Storage.Server.Controllers.Common;
using Storage.Server.Controllers.Controllers.Entities;
using Storage.Server.Controllers.Extensions;
using Storage.Server.Controllers.Filters;
using Storage.Server.Controllers.Services;
using Storage.Server.Dal.Files;
using Storage.Server.Dal.Files.Entities;
using Storage.Server.Dal.Settings;
using Storage.Server.Services;
using Storage.Server.Services.FileGroups.Entities;

namespace Storage.Server.Controllers.Controllers
{
    [Route("api/v1/[controller]")]
    public class SupportController : BaseController
    {
        private readonly IFeedbackRepository _feedbackRepository;
        private readonly ILocalDocumentService _localDocumentService;
        private readonly IFileRepository _fileRepository;
        private readonly IXssProtectionService _xssProtectionService;
        /// <summary>
        /// Owner id given to files uploaded without a signed-in user; FilterFileIds matches on it
        /// to recognise anonymous uploads.
        /// </summary>
        private const long AnonymousOwnerId = -1;

        public SupportController(IFeedbackRepository feedbackRepository,  ILocalDocumentService localDocumentService, IFileRepository fileRepository, IXssProtectionService xssProtectionService)
        {
            _feedbackRepository = feedbackRepository;
            _localDocumentService = localDocumentService;
            _fileRepository = fileRepository;
            _xssProtectionService = xssProtectionService;
        }

        [AllowAnonymous]
        [HttpPost]
        [Route("Feedback")]
        public IActionResult Feedback([FromBody] FeedbackRequest request)
        {
            if (request == null)
            {
                return BadRequest();
            }
            // Read once and used both as the stored Ip and as the key for matching anonymous
            // uploads, so the two always agree; the request's own Ip field is not used.
            var ip = Request.GetIp();
            // Contact prefers Login over Email; either way, the value is sanitized before saving.
            var contact = request.Login ?? request.Email;
            // FileIds are cut down to the files this caller may attach, and ids that fail the
            // check are dropped without an error.
            var feedback = _feedbackRepository.Save(new Feedback
            {
                Contact = Sanitize(contact),
                ContactName = Sanitize(request.Login),
                Message = Sanitize(request.Text),
                Title = Sanitize(request.Subject),
                UserId = CurrentUser?.Id,
                Version = Sanitize(request.Version),
                Ip = ip,
                OsVersion = Sanitize(request.OsVersion),
                License = Sanitize(request.License),
                FileIds = FilterFileIds(request.FileIds, ip),
                Type = Sanitize(request.Type),
                From = Sanitize(request.From),
            });
            return Ok(feedback);
        }

        private string Sanitize(string value)
        {
            // Null passes through as null, so the sanitizer is never called with it.
            return value == null ? null : _xssProtectionService.Sanitize(value);
        }

        private long[] FilterFileIds(long[] fileIds, string ip)
        {
            // Null and empty arrays are returned unchanged, and the repository is not queried.
            if (fileIds == null || fileIds.Length == 0)
            {
                return fileIds;
            }
            var currentUserId = CurrentUser?.Id;
            // Duplicates are removed before the lookup; a null result from the repository counts
            // as no files, and ids with no matching file are dropped.
            var ownedFiles = _fileRepository.GetByIds(fileIds.Distinct().ToList()) ?? new System.Collections.Generic.List<FileEntity>(0);
            // Example: user 3 sends [5, 5, 7]; file 5 is owned by 3, and file 7 is owned by -1 but
            // was registered from another IP, so the result is [5]. An anonymous caller has no
            // user id, so for them only the IP rule can keep a file.
            return ownedFiles.Where(x => (currentUserId.HasValue && x.OwnerId == currentUserId.Value) ||
                                          (x.OwnerId == AnonymousOwnerId && SupportUploadTracker.IsUploadedFrom(x.Id, ip)))
                              .Select(x => x.Id)
                              .ToArray();
        }

        [HttpGet]
        [Route("Feedback")]
        [Authorize]
        [RequiresPermission("statistics.audit.read")]
        public IActionResult Feedback()
        {
            if (CurrentUser == null)
            {
                return BadRequest();
            }
            if (!CurrentUser.IsSuperAdmin())
            {
                // Callers who hold the permission but are not super-admins get 200 with no body.
                return Ok();
            }
            // An empty filter object is passed, so what a default query returns is decided by the
            // repository.
            var feedbacks = _feedbackRepository.Get(new Storage.Server.Dal.Settings.FeedbackRequest());
            return Ok(feedbacks);
        }

        [AllowAnonymous]
        [RequestFormLimits(ValueLengthLimit = 3097152, MultipartBodyLengthLimit = 3097152L)]
        [DisableRequestSizeLimit]
        [RequestSizeLimit(3097152L)]
        [HttpPost]
        [Route("Upload")]
        public IActionResult Upload([FromForm] FileUploadRequest request)
        {
            if (request == null)
            {
                return BadRequest();
            }
            var file = request.File;
            var isAnonymous = CurrentUser == null;
            // Private is chosen only for a signed-in caller who asks for it explicitly. Example:
            // signed in with no modifier gives Public, signed in with Private gives Private, and
            // anonymous with Private gives Public.
            var fileAccessModifier = isAnonymous || request.FileAccessModifier != FileAccessModifier.Private
                ? FileAccessModifier.Public
                : FileAccessModifier.Private;
            // Anonymous callers act as a user with AnonymousOwnerId, which becomes the OwnerId of
            // their files.
            var currentUser = CurrentUser ?? new User {Id = AnonymousOwnerId};

            if (file == null)
            {
                // When form binding found no file, the body is parsed as multipart; a missing file
                // part gives 400.
                var multipartStream = Request.Multipart(ModelState);
                var fileModel = multipartStream?.File;
                if(fileModel == null)
                {
                    return BadRequest("File can not be null");
                }
                // A non-blank result replaces the uploaded name and fills an empty description; a
                // blank result keeps the original name.
                var normalizedName = _localDocumentService.ValidateFileNameEarly(new ValidateFileNameRequest
                    {User = currentUser, FileName = fileModel.Name});
                if(!string.IsNullOrWhiteSpace(normalizedName))
                {
                    fileModel.Name = normalizedName;
                    if(string.IsNullOrWhiteSpace(fileModel.Description))
                    {
                        fileModel.Description = normalizedName;
                    }
                }
                // Size is the length of the parsed stream, and ownership falls to AnonymousOwnerId
                // for anonymous callers.
                var fileEntity = new FileEntity
                {
                    Name = fileModel.Name,
                    MimeType = fileModel.MimeType,
                    OwnerId = currentUser.Id,
                    Size = multipartStream.Stream.Length,
                    Description = fileModel.Description,
                    AccessModifier = (int)fileAccessModifier
                };
                var result = _localDocumentService.SaveFileEntityExt(multipartStream.Stream,
                    fileEntity, currentUser, true);
                // Registration comes after the save because it needs the id the service assigned.
                RegisterAnonymousUpload(isAnonymous, result);

                return Ok(result);
            }
            else
            {
                // Form-bound files go through SaveFile without the early name check, and anonymous
                // uploads are registered in the same way.
                var result = _localDocumentService.SaveFile(file, fileAccessModifier, currentUser);
                RegisterAnonymousUpload(isAnonymous, result);
                return Ok(result);
            }
        }

        private void RegisterAnonymousUpload(bool isAnonymous, FileEntityExt file)
        {
            // Signed-in uploads are never registered, and a null result registers nothing.
            if (isAnonymous && file != null)
            {
                // Ties the file id to the uploader's IP, which FilterFileIds later compares with
                // the IP of the caller sending feedback.
                SupportUploadTracker.Register(file.Id, Request.GetIp());
            }
        }
    }

    /// <summary>
    /// JSON body of the anonymous feedback POST; Ip is bound but the controller never reads it.
    /// </summary>
    public sealed class FeedbackRequest
    {
        public string Subject { get; set; }
        public string Text { get; set; }
        public string Login { get; set; }
        public string Type { get; set; }
        public string Email { get; set; }
        public string Version { get; set; }
        public string OsVersion { get; set; }
        public string License { get; set; }
        public string Ip { get; set; }
        public string From { get; set; }
        public long[] FileIds { get; set; }
    }
}
