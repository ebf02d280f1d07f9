/*
 * Serves a stored avatar image by guid. The action asks the persistent file storage service for a
 * stream from the avatar storage, then returns it as a file result or as a 404. Because Obsolete
 * is marked as an error, any code that refers to this class fails to compile.
 */
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;
using Storage.Server.Controllers.Controllers.V2;
using Storage.Server.Services.FileStorages;
using System;

namespace Storage.Server.Controllers.Controllers.DoesNotUsed
{
    [Authorize]
    [Route("api/v2/[controller]")]
    [Obsolete("Delete", true)]
    public class ImageStoreController : BaseControllerV2Disabled
    {
        /// <summary>
        /// Only ever used for the avatar lookup in the action below.
        /// </summary>
        private readonly IPersistFileStorageService _persistFileStorageService;

        public ImageStoreController(IPersistFileStorageService persistFileStorageService)
        {
            _persistFileStorageService = persistFileStorageService;
        }

        [HttpGet]
        [Route("avatar")]
        public IActionResult Avatar(string guid)
        {
            // A null stream means no avatar with that guid. Content is always labelled as JPEG
            // whatever was stored.
            var stream = _persistFileStorageService.GetStream(new PersistStorageRequest { ExternalId = guid, StorageName = FileStorageConsts.Avatar });
            if (stream == null)
            {
                return new NotFoundResult();
            }

            return new FileStreamResult(stream, "image/jpeg");
        }
    }
}
