/*
 * Gives the current user access to their media documents over HTTP. The actions are mostly thin:
 * the user's identity is handed to the local document service, and its result is returned as is.
 * Upload is the one action with its own logic. It picks a media type from the first file's content
 * type and finds the user's first directory of that type through the directory repository. That
 * directory then replaces the target directories parsed from the request headers before the
 * service stores the files.
 */
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;
using Storage.Server.Common.Extensions;
using Storage.Server.Controllers.Common;
using Storage.Server.Controllers.Extensions;
using Storage.Server.Controllers.Models.Documents;
using Storage.Server.Controllers.Services;
using Storage.Server.Controllers.Services.Entities;
using Storage.Server.Contracts.Files;
using Storage.Server.Dal.Files;
using Storage.Server.Dal.Files.Entities;
using Storage.Server.Services.Contacts;
using Storage.Server.Services.Documents;
using System;
using System.Collections.Generic;
using System.Linq;

namespace Storage.Server.Controllers.Controllers.DoesNotUsed
{
    [Authorize]
    [Route("api/v1/[controller]")]
    [Obsolete("Delete", true)]
    public class MediaController : BaseController
    {
        private readonly ILocalDocumentService _localDocumentService;

        private readonly IDocumentService _documentService;
        private readonly IDocumentRepository _documentRepository;
        private readonly IDirectoryService _directoryService;
        private readonly IDocumentDirectoryRepository _documentDirectoryRepository;
        public MediaController(
            ILocalDocumentService localDocumentService,
            IDocumentService documentService,
            IDocumentRepository documentRepository,
            IDirectoryService directoryService,
            IDocumentDirectoryRepository documentDirectoryRepository
            )
        {
            _localDocumentService = localDocumentService;
            _documentService = documentService;
            _documentRepository = documentRepository;
            _directoryService = directoryService;
            _documentDirectoryRepository = documentDirectoryRepository;
        }

        /// <summary>
        /// Every query here runs as the current user, so results are limited to that user's
        /// documents.
        /// </summary>
        [HttpPost]
        public List<DocumentDataModel> Get([FromBody]DocumentRequestModel request)
        {
            return _localDocumentService.Get(request, CurrentIdentity.User);

        }

        /// <summary>
        /// This shares its name with the POST Get. The two are told apart by HTTP method, and this
        /// one binds id from the query string.
        /// </summary>
        [HttpGet]
        public DocumentDataModel Get(long id)
        {
            return _localDocumentService.Get(id, CurrentIdentity.User);
        }

        /// <summary>
        /// directoryId and field may be omitted. In that case null and SearchField.Default go
        /// straight to the service, which decides how they narrow the search.
        /// </summary>
        [HttpGet("Search")]
        public IEnumerable<DocumentDataModel> Search(string text, long? directoryId = null, SearchField field = SearchField.Default)
        {
            return _localDocumentService.Search(text, CurrentIdentity.User, directoryId, field);
        }

        [HttpGet]
        [Route("Read")]
        public bool Read(long id)
        {
            return _localDocumentService.Read(id, CurrentIdentity.User);
        }

        [HttpDelete]
        [Route("Delete")]
        public bool Delete(long id)
        {
            // This action always returns false and deletes nothing.
            return false;
        }

        /// <summary>
        /// status is not checked here, so its allowed values and their meaning are set by the
        /// service.
        /// </summary>
        [HttpGet]
        [Route("Favorite")]
        public bool Favorite(long id, int status)
        {
            return _localDocumentService.Favorite(id, status, CurrentIdentity.User);
        }

        /// <summary>
        /// The service builds the whole action result, so the content type and status code of the
        /// response come from it.
        /// </summary>
        [HttpGet]
        [Route("Download")]
        public IActionResult Download(long id)
        {
            return _localDocumentService.Download(new DocumentDownloadRequest { Id = id, User = CurrentIdentity.User });
        }

        [HttpPost]
        [Route("Upload")]
        public IActionResult Upload(Microsoft.AspNetCore.Http.IFormFileCollection files)
        {
            // A missing collection and an empty one both give 400, before any header is read.
            if (files == null)
            {
                return BadRequest();
            }

            // Only the first file decides the media type and target directory, but the whole
            // collection is passed to Upload.
            var file = files.FirstOrDefault();
            if (file == null)
            {
                return BadRequest();
            }

            // The headers are parsed first so that a directory found below can overwrite the
            // directories they named.
            var uploadInfo = DocumentUploadHelpers.ParseHeader(Request);

            // Photo is the default, so any content type that is not image, video or audio is filed
            // as a photo.
            var mediaType = MediaType.Photo;
            // These are case-sensitive prefix tests. For example, "image/png" gives Photo and
            // "audio/mpeg" gives Audio, while "Video/mp4" matches none of them and stays Photo.
            if (file.ContentType.StartsWith("image"))
            {
                mediaType = MediaType.Photo;
            }
            else if (file.ContentType.StartsWith("video"))
            {
                mediaType = MediaType.Video;
            }
            else if (file.ContentType.StartsWith("audio"))
            {
                mediaType = MediaType.Audio;
            }

            // If the user has no directory of that type, uploadInfo keeps whatever directories the
            // header supplied.
            var directory = GetDocumentDirectory(mediaType);

            if (directory != null)
            {
                // This replaces rather than merges. If the header named two directories, only this
                // one id is left.
                uploadInfo.Directories = new[] { directory.Id };
            }


            // All files in the collection go to the service together, with the single directory
            // chosen from the first file's type.
            var result = _localDocumentService.Upload(files, CurrentIdentity.User, uploadInfo);
            return Ok(result);
        }


        /// <summary>
        /// Returns the user's first directory of the matching type, or null if there is none.
        /// </summary>
        private DocumentDirectory GetDocumentDirectory(MediaType mediaType)
        {
            DocumentDirectory result = null;

            // Each case queries with the matching DirectoryType and the current user and takes the
            // first result, so which directory wins depends on the repository's ordering. A media
            // type outside these three cases leaves result null.
            switch (mediaType)
            {
                case MediaType.Photo:
                    {
                        result = _documentDirectoryRepository.GetDirectories(new GetDocumentDirectory
                        {
                            Type = DirectoryType.Photo,
                            User = CurrentIdentity.User
                        })
                    .FirstOrDefault();
                        break;
                    }
                case MediaType.Video:
                    {
                        result = _documentDirectoryRepository.GetDirectories(new GetDocumentDirectory
                        {
                            Type = DirectoryType.Video,
                            User = CurrentIdentity.User
                        })
                    .FirstOrDefault();
                        break;
                    }
                case MediaType.Audio:
                    {
                        result = _documentDirectoryRepository.GetDirectories(new GetDocumentDirectory
                        {
                            Type = DirectoryType.Audio,
                            User = CurrentIdentity.User
                        })
                    .FirstOrDefault();
                        break;
                    }
            }

            return result;
        }
    }
}
