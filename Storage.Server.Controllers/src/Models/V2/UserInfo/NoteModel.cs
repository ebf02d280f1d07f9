/*
 * Wraps a single Note string and is referenced by FullUserInfoModel.
 */
namespace Storage.Server.Controllers.Models.V2.UserInfo
{
    public sealed class NoteModel
    {
        public string Note { get; set; }
    }
}
