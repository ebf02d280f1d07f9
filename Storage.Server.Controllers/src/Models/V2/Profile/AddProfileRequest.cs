/*
 * Request carrying a ProfileUser together with a separate Password string.
 */
using Storage.Server.Services.Impl.Profiles;

namespace Storage.Server.Controllers.Models.V2.Profile
{
    public sealed class AddProfileRequest
    {
        public ProfileUser User { get; set; }

        public string Password { get; set; }
    }
}
