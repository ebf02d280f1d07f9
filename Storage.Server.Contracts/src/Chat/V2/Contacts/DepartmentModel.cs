/*
 * A department reduced to its name, as ContactDetails.Departments lists them.
 */
namespace Storage.Server.Contracts.Chat.V2.Contacts
{
    public sealed class DepartmentModel
    {
        public string Name { get; set; }
    }
}
