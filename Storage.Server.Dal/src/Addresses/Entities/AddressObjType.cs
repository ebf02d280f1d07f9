/*
 * Numbers the kinds of address object, with None as the zero value.
 */
namespace Storage.Server.Dal.Addresses.Entities
{
    public enum AddressObjType
    {
        None = 0,
        Address = 1,
        House = 2,
        Appartment = 3,
        Room = 4,
        Steads = 5,
        Carplace = 6,
    }
}
