/*
 * Declares reads of address elements: one by id and type, a search by terms under given parent
 * ids, and a walk up the hierarchy from an id.
 */
using Storage.Server.Dal.Addresses.Entities;
using System.Collections.Generic;

namespace Storage.Server.Dal.Addresses
{
    public interface IAddressRepository
    {
        AddressElement GetById(long id, AddressObjType type);

        IEnumerable<AddressElement> Search(List<string> search, List<long> parentIds, AddressObjType type);

        IEnumerable<AddressElement> GetUpTree(long id);
    }
}
