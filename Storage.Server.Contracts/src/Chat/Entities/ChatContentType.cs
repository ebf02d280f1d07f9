/*
 * Message content kinds; negative values mark edit, delete and system records.
 */
namespace Storage.Server.Contracts.Chat.Entities
{
    public enum ChatContentType
    {
        Edit = -3,
        Delete = -2,
        System = -1,
        Text = 0,
        Audio = 1,
        Video = 2,
        Photo = 3
    }
}
