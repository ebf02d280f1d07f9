/*
 * Defines the plain data shapes for entity search. SearchRequest adds a query, entity type, user,
 * search field and a count-only flag to the paging base. The responses carry a total with either
 * untyped items, topics, or a count per entity type.
 */
using Storage.Server.Contracts;
using Storage.Server.Contracts.Entities;
using Storage.Server.Contracts.Models;
using System.Collections.Generic;

namespace Storage.Server.Services.Impl.Searcher
{
    public sealed class SearchRequest : PagingRequestBase
    {
        public string Query { get; set; }

        public EntityTypes Type { get; set; }

        public User User { get; set; }

        public string SearchField { get; set; }

        public bool IsCount { get; set; }
    }

    public class SearchResponse
    {
        public int TotalCount { get; set; }

        public List<object> Items { get; set; }
    }

    public sealed class SearchTopicsResponse : SearchResponse
    {
        public object[] Topics { get; set; }
    }

    public sealed class SearchCountResponse
    {
        public int TotalCount { get; set; }

        public EntityTypes Type { get; set; }
    }
}
