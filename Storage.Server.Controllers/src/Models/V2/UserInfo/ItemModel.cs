/*
 * Id/Name pair that other user info models use for linked entries.
 */
namespace Storage.Server.Controllers.Models.V2.UserInfo
{
    public sealed class ItemModel
    {
        public long Id { get; set; }
        public string Name { get; set; }
    }
}
