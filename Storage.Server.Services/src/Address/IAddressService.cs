/*
 * Contract for resolving an address id to its combined path and for searching addresses by text.
 */
using System.Collections.Generic;
using Storage.Server.Dal.Addresses.Entities;

namespace Storage.Server.Services.Address
{
    public interface IAddressService
    {
        AddressElementShort GetFullPath(long id);
        IEnumerable<AddressElementShort> Search(string search);
    }
}
