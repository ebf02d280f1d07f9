/*
 * Declares one search that takes a CombinedSearchRequest and the acting user and yields a sequence
 * of GroupSearchResponse.
 */
using System.Collections.Generic;
using Storage.Server.Contracts.Models;
using Storage.Server.Services.SearchServices.Enitites;

namespace Storage.Server.Services.SearchServices
{
    public interface ICombinedSearchService
    {
        IEnumerable<GroupSearchResponse> Search(CombinedSearchRequest request, User user);
    }
}
