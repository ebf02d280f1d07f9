/*
 * Form binding model tying an uploaded IFormFile to a UserId and a FileName.
 */
using Microsoft.AspNetCore.Http;

namespace Storage.Server.Controllers.Models.V2.Profile
{
    public class FileModel
    {
        public string UserId { get; set; }
        public string FileName { get; set; }
        public IFormFile FormFile { get; set; }
    }
}
