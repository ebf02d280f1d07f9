/*
 * Sealed pair of a long Id and a Name, with no behavior.
 */
namespace Storage.Server.Controllers.Models.V2.Common
{
    public sealed class ShortInfoModel
    {
        public long Id { get; set; }
        public string Name { get; set; }
    }
}
