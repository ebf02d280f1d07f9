/*
 * Builds one readable address from an element and its ancestors. GetFullPath asks the repository
 * for the chain above the given id, sorts it by Level and merges it into a single
 * AddressElementShort. It returns null when the chain is empty.
 */
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;
using Storage.Server.Contracts.Helpers;
using Storage.Server.Dal.Addresses;
using Storage.Server.Dal.Addresses.Entities;

namespace Storage.Server.Services.Address
{
    public class AddressService : IAddressService
    {
        public AddressService(IAddressRepository addressRepository)
        {
            _addressRepository = addressRepository;
        }

        public AddressElementShort GetFullPath(long id)
        {
            AddressElementShort fullPath = null;

            // Sorting by Level ascending puts the highest Level last. For levels 1 Region, 2 City
            // and 3 Street, Name becomes "Region City Street", and ObjectId and PostIndex are
            // taken from Street.
            var collection = _addressRepository.GetUpTree(id).OrderBy(x => x.Level);

            if (collection.FastAny())
            {
                fullPath = new AddressElementShort
                {
                    Name = string.Join(" ", collection.Select(x => x.Name)),
                    ObjectId = collection.Last().ObjectId,
                    PostIndex = collection.Last().PostIndex
                };
            }

            return fullPath;
        }


        public IEnumerable<AddressElementShort> Search(string search)
        {
            return new List<AddressElementShort> {};
        }

        private readonly IAddressRepository _addressRepository;

        private readonly Regex _digitalReg = new Regex(@"\D", RegexOptions.Compiled | RegexOptions.CultureInvariant); // "заменить все что нетцифра на пустоту"
    }
}
