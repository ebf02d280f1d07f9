/*
 * Names two search groups, User with value 0 and Role with 1.
 */
namespace Storage.Server.Services.SearchServices.Enitites
{
    public enum GroupSearchType
    {
        User, 
        Role,
    }
}
