/*
 * Exposes authenticated search endpoints. Result and Count validate the posted request, stamp it
 * with the caller's identity and pass it to the entity search service. Like, GetLastForUser and
 * GetPopular read the caller's query statistics from a repository and project each record to a
 * query and count pair. Validate must run before each service call, because it is the step that
 * fills request.User from the authenticated identity.
 */
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;
using System;
using System.Linq;
using Storage.Server.Common.Consts;
using Storage.Server.Common.Exceptions;
using Storage.Server.Controllers.Common;
using Storage.Server.Dal.SearchQueryStatistics;
using Storage.Server.Services.Impl.Searcher;

namespace Storage.Server.Controllers.Controllers.DoesNotUsed;

/// <summary>
/// The [action] route token puts each public action at its own path, for example Count at
/// api/v1/Search/Count.
/// </summary>
[Obsolete("Delete", error: true)]
[Authorize]
[Route("api/v1/[controller]/[action]")]
public class SearchController : BaseController
{
    private readonly IEntitySearchService _entitySearchService;
    private readonly ISearchQueryStatisticRepository _queryStatisticRepository;

    public SearchController(
        IEntitySearchService entitySearchService,
        ISearchQueryStatisticRepository queryStatisticRepository)
    {
        _entitySearchService = entitySearchService;
        _queryStatisticRepository = queryStatisticRepository;
    }

    [HttpPost]
    public SearchResponse Result([FromBody]SearchRequest request)
    {
        Validate(request);

        return _entitySearchService.Search(request);
    }

    private void Validate(SearchRequest request)
    {
        // A null body or a null or empty Query both end in an ApiException with ValidationFail, so
        // the service never sees either.
        if (request == null)
        {
            throw new ApiException(ApiStatusCode.ValidationFail, "Request can not be empty");
        }
        
        if (string.IsNullOrEmpty(request.Query))
        {
            throw new ApiException(ApiStatusCode.ValidationFail, "Query can not be empty");
        }
        
        // Overwrites any User bound from the body with the authenticated user, so the search
        // always runs as the caller.
        request.User = CurrentIdentity.User;
    }

    [HttpPost]
    public SearchCountResponse[] Count([FromBody]SearchRequest request)
    {
        Validate(request);

        return _entitySearchService.GetCounters(request);
    }

    [HttpGet]
    public SearchQueryStatisticModelData[] Like(string query)
    {
        return _queryStatisticRepository.Like(query, CurrentIdentity.User).Select(Map).ToArray();
    }

    [HttpGet]
    public SearchQueryStatisticModelData[] GetLastForUser()
    {
        return _queryStatisticRepository.GetLastUser(CurrentIdentity.User).Select(Map).ToArray();
    }

    [HttpGet]
    public SearchQueryStatisticModelData[] GetPopular()
    {
        return _queryStatisticRepository.GetMostPopular(CurrentIdentity.User).Select(Map).ToArray();
    }

    /// <summary>
    /// Only Query and Count are copied into the response model.
    /// </summary>
    private static SearchQueryStatisticModelData Map(SearchQueryStatistic x) =>
        new()
        {
            Query = x.Query,
            Count = x.Count,
        };
}

public sealed class SearchQueryStatisticModelData
{
    public string Query { get; set; }
    public long Count { get; set; }
}
