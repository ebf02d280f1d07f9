/*
 * Media kind enumeration numbered from 1, so 0 matches no named kind.
 */
namespace Storage.Server.Controllers.Controllers.DoesNotUsed
{
    public enum MediaType
    {
        Photo = 1,
        Video = 2,
        Media = 3,
        Audio = 4
    }
}
