/*
 * Takes support feedback and support file uploads, both open to anonymous callers. Upload saves a
 * file either from the bound form file or by parsing the multipart body itself, and registers each
 * anonymous upload with SupportUploadTracker together with the caller's IP. The Feedback post
 * later keeps an attached file ID only if the caller owns that file or it is an anonymous upload
 * registered from the same IP, so an anonymous client must upload before sending the feedback that
 * references the file. Reading feedback needs a permission and returns data only to super admins.
 */
using System.Linq;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Mvc;
using Storage.Server.Controllers.Common;
using Storage.Server.Controllers.Controllers.Entities;
using Storage.Server.Controllers.Extensions;
using Storage.Server.Controllers.Filters;
using Storage.Server.Controllers.Services;
using Storage.Server.Controllers.Services.Impl;
using Storage.Server.Dal.Files;
using Storage.Server.Dal.Files.Entities;
using Storage.Server.Dal.Settings;

namespace Storage.Server.Controllers.Controllers
{
    /// <summary>
    /// Support controller
    /// </summary>
    [Route("api/v1/[controller]")]
    public class SupportController : BaseController
    {
        /// <summary>
        /// Size in bytes (3097152 bytes is about 2.95 MiB), shared by the form value, multipart
        /// body and whole request limits on Upload.
        /// </summary>
        private const int MaxFileSize = 3097152;
        /// <summary>
        /// Matches the Id -1 given to the actor built for anonymous callers in Upload, which is how
        /// FilterFileIds recognizes anonymous uploads.
        /// </summary>
        private const long AnonymousOwnerId = -1;

        private readonly IFeedbackRepository _feedbackRepository;
        private readonly ILocalDocumentService _localDocumentService;
        private readonly IFileRepository _fileRepository;

        /// <summary>
        /// Support controller constructor.
        /// </summary>
        public SupportController(
            IFeedbackRepository feedbackRepository,
            ILocalDocumentService localDocumentService,
            IFileRepository fileRepository)
        {
            _feedbackRepository = feedbackRepository;
            _localDocumentService = localDocumentService;
            _fileRepository = fileRepository;
        }

        /// <summary>
        /// Feedback request
        /// </summary>
        /// <param name="request"></param>
        /// <returns></returns>
        [AllowAnonymous]
        [HttpPost]
        [Route("Feedback")]
        public IActionResult Feedback([FromBody] FeedbackRequest request)
        {
            if (request == null)
            {
                return BadRequest();
            }

            // Login wins over Email; when both are null the stored Contact is null.
            var contact = request.Login ?? request.Email;
            // UserId is null for anonymous callers. The stored Ip prefers the client-supplied
            // value, but file filtering always uses the connection's IP, so a forged Ip field
            // cannot unlock another address's uploads.
            var feedback = _feedbackRepository.Save(new Feedback
            {
                Contact = contact,
                ContactName = request.Login,
                Message = request.Text,
                Title = request.Subject,
                UserId = CurrentUser?.Id,
                Version = request.Version,
                Ip = request.Ip ?? Request.GetIp(),
                OsVersion = request.OsVersion,
                License = request.License,
                FileIds = FilterFileIds(request.FileIds, Request.GetIp()),
                Type = request.Type,
                From = request.From
            });

            return Ok(feedback);
        }

        /// <summary>
        /// Keeps the files the caller owns, and anonymous support uploads made from the caller's address.
        /// </summary>
        private long[] FilterFileIds(long[] fileIds, string ip)
        {
            // Null stays null and an empty array is returned as is.
            if (fileIds == null || fileIds.Length == 0)
            {
                return fileIds;
            }

            var currentUserId = CurrentUser?.Id;
            // Duplicate IDs are removed before the lookup, and a null result counts as no files.
            // IDs that match no file drop out.
            var files = _fileRepository.GetByIds(fileIds.Distinct().ToList()) ?? new System.Collections.Generic.List<FileEntity>(0);
            // Example: fileIds [5, 5, 9], where the signed-in caller owns file 5 and file 9 is an
            // anonymous upload from another IP, gives [5]. An anonymous caller keeps only files
            // with OwnerId -1 registered from its own IP.
            return files.Where(x => (currentUserId.HasValue && x.OwnerId == currentUserId.Value) ||
                                    (x.OwnerId == AnonymousOwnerId && SupportUploadTracker.IsUploadedFrom(x.Id, ip)))
                        .Select(x => x.Id)
                        .ToArray();
        }

        /// <summary>
        /// Get feedback request
        /// </summary>
        /// <returns></returns>
        [HttpGet]
        [Route("Feedback")]
        [Authorize]
        [RequiresPermission(new[] { "statistics.audit.read" })]

        public IActionResult Feedback()
        {
            // validation
            if (CurrentUser == null)
            {
                return BadRequest();
            }

            // A caller who has the permission but is not a super admin gets 200 with no body.
            if (!CurrentUser.IsSuperAdmin())
            {
                return Ok();
            }

            // A new request with default values is the filter passed to the repository.
            var request = new Dal.Settings.FeedbackRequest();
            var feedback = _feedbackRepository.Get(request);

            return Ok(feedback);
        }

        /// <summary>
        /// Save file to document.
        /// </summary>
        /// <param name="request">File.</param>
        /// <returns>File id.</returns>
        [AllowAnonymous]
        [RequestFormLimits(ValueLengthLimit = MaxFileSize, MultipartBodyLengthLimit = MaxFileSize)]
        [DisableRequestSizeLimit]
        [RequestSizeLimit(MaxFileSize)]
        [HttpPost]
        [Route("Upload")]
        public IActionResult Upload([FromForm]FileUploadRequest request)
        {
            if (request == null)
            {
                return BadRequest();
            }

            var file = request.File;
            // An anonymous upload is always public; a signed-in user may keep his private, any other choice is public.
            var accessModifier = CurrentUser == null || request.FileAccessModifier != Dal.Files.Entities.FileAccessModifier.Private
                ? Dal.Files.Entities.FileAccessModifier.Public
                : Dal.Files.Entities.FileAccessModifier.Private;

            var actor = CurrentUser ?? new Contracts.Models.User { Id = -1 };
            // When model binding produced no file, the multipart body is parsed here instead.
            if (file == null)
            {
                var requestWithMultipart = MultipartRequestHelper.Multipart(Request, ModelState);

                var fileModel = requestWithMultipart?.File;
                if (fileModel == null)
                {
                    return BadRequest("File can not be null");
                }

                // Check if filename is banned
                var disallowedName = _localDocumentService.ValidateFileNameEarly(actor, fileName: fileModel.Name);
                // A non-blank result is used as the file name, and as the description only when
                // the description is blank.
                if (!string.IsNullOrWhiteSpace(disallowedName))
                {
                    fileModel.Name = disallowedName;
                    if (string.IsNullOrWhiteSpace(fileModel.Description))
                        fileModel.Description = disallowedName;
                }

                var fileEntity = new FileEntity
                {
                    Name = fileModel.Name,
                    MimeType = fileModel.MimeType,
                    OwnerId = actor.Id,
                    Size = requestWithMultipart.Stream.Length,
                    Description = fileModel.Description,
                    AccessModifier = (int)accessModifier
                };

                // Text extraction is skipped for support uploads.
                var result = _localDocumentService.SaveFileEntityExt(requestWithMultipart.Stream, fileEntity, actor, skipTextExtraction: true);
                // Anonymity is judged by CurrentUser, not by actor, which is never null here.
                RegisterAnonymousUpload(CurrentUser == null, result);

                return Ok(result);
            }

            var resultData = _localDocumentService.SaveFile(file, accessModifier, actor);
            RegisterAnonymousUpload(CurrentUser == null, resultData);
            return Ok(resultData);
        }

        private void RegisterAnonymousUpload(bool isAnonymous, FileEntityExt file)
        {
            // A null save result registers nothing, so no later feedback can attach it through the
            // IP match.
            if (isAnonymous && file != null)
            {
                SupportUploadTracker.Register(file.Id, Request.GetIp());
            }
        }
    }

    /// <summary>
    /// Feedback request
    /// </summary>
    public sealed class FeedbackRequest
    {
        /// <summary>
        /// Subject
        /// </summary>
        public string Subject { get; set; }

        /// <summary>
        /// Text
        /// </summary>
        public string Text { get; set; }

        /// <summary>
        /// Login
        /// </summary>
        public string Login { get; set; }

        /// <summary>
        /// Type
        /// </summary>
        public string Type { get; set; }

        /// <summary>
        /// Email
        /// </summary>
        public string Email { get; set; }

        /// <summary>
        /// Version
        /// </summary>
        public string Version { get; set; }

        /// <summary>
        /// OsVersion
        /// </summary>
        public string OsVersion { get; set; }

        /// <summary>
        /// License
        /// </summary>
        public string License { get; set; }

        /// <summary>
        /// Client ip address
        /// </summary>
        public string Ip { get; set; }
        
        /// <summary>
        /// From where the data submitted. Should be one of FeedbackFrom enum values
        /// </summary>
        public string From { get; set; }

        /// <summary>
        /// Array of files attached to the feedback request.
        /// </summary>
        public long[] FileIds { get; set; }
    }
}
