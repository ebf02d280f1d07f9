/*
 * Company details for a user: name, department, position and address, with Supervisor and
 * OfficeAddress held as Id/Name ItemModel pairs.
 */
namespace Storage.Server.Controllers.Models.V2.UserInfo
{
    public sealed class CompanyInfoModel
    {
        public string Name { get; set; }
        public long? DepartmentId { get; set; }
        public string Position { get; set; }
        public string Address { get; set; }
        public ItemModel Supervisor { get; set; }
        public ItemModel OfficeAddress { get; set; }
    }
}
