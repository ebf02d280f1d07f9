/*
 * Declares bulk writes for loading address data. It has one list-taking method per kind of address
 * object, methods for lists of address types, house types and relations, and a boolean IsExists
 * check.
 */
using Storage.Server.Dal.Addresses.Entities;
using System.Collections.Generic;

namespace Storage.Server.Dal.Addresses
{
    public interface IUploadAddressRepository
    {
        void AddAddresses(List<AddressElement> elements);

        void AddApartments(List<AddressElement> elements);

        void AddHouses(List<AddressElement> elements);

        void AddRooms(List<AddressElement> elements);

        void AddSteads(List<AddressElement> elements);

        void AddCarPlaceses(List<AddressElement> elements);

        void AddAddrTypes(List<AddressType> elements);

        void AddHouseTypes(List<AddressType> elements);

        void AddRelations(List<AddressRelation> elements);

        bool IsExists();
    }
}
