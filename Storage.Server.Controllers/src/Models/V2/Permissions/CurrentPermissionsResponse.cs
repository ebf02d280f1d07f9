/*
 * Response listing permission strings; the list starts empty rather than null.
 */
using System.Collections.Generic;

namespace Storage.Server.Controllers.Models.V2.Permissions
{
    public sealed class CurrentPermissionsResponse
    {
        public List<string> Permissions { get; set; } = new();
    }
}
