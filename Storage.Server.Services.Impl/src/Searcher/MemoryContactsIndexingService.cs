/*
 * Keeps contacts in an in-process search index built with an IndexWordSelector, and offers the
 * same Index, Delete, DropAndCreate and Search operations as the remote service. Index maps
 * contacts with MapAddDynamicDocument and saves them in batches. Search parses the query over all
 * fields and turns each hit's external id back into a contact id.
 */
using Bsa.Search.Core.Common.Entities.Searchers;
using Bsa.Search.Core.Common.Interfaces;
using Bsa.Search.Core.Documents;
using Bsa.Search.Core.Indexes;
using Bsa.Search.Core.Indexes.Requests;
using Bsa.Search.Core.Queries.Helpers;
using Bsa.Search.Core.Searcher.Entities;
using Bsa.Search.Core.Terms.Selectors;
using Newtonsoft.Json;
using Storage.Server.Contracts.Chat.V2.Contacts;
using Storage.Server.Contracts.Entities;
using Storage.Server.Contracts.Helpers;
using Storage.Server.Services.Impl.Helpers;
using System;
using System.Collections.Generic;
using System.Linq;

namespace Storage.Server.Services.Impl.Searcher
{
    public sealed class MemoryContactsIndexingService : IMemoryContactsIndexingService
    {
        private readonly MemoryDocumentIndex _memoryDocument;

        public MemoryContactsIndexingService()
        {
            IWordSelector indexWordSelector = new IndexWordSelector();
            _memoryDocument = new MemoryDocumentIndex(indexWordSelector);
        }

        public void Index(List<Contact> contacts)
        {
            // Batches of 100 are saved and then cleared here, since this list is emptied only by
            // this loop. For example, 250 contacts are saved as 100, 100 and then 50.
            var list = new List<IndexDocument>(100);
            foreach (var contact in contacts)
            {
                if (contact is null)
                    continue;

                var document = contact.MapAddDynamicDocument();

                list.Add(document);
                if (list.Count >= 100)
                {
                    _memoryDocument.Save(list);
                    list.Clear();
                }
            }
            if (list.Count > 0)
            {
                _memoryDocument.Save(list);
            }
        }

        public void Delete(List<Contact> contacts)
        {
            // The ids use the same string form as the document id written by
            // MapAddDynamicDocument. The Select is lazy and is enumerated inside Delete.
            var ids = contacts.Select(x => x.Id.ToString());
            _memoryDocument.Delete(ids);
        }

        public void DropAndCreate()
        {
            _memoryDocument.Clear();
        }

        public List<long> Search(string query)
        {
            if (string.IsNullOrWhiteSpace(query))
                return new List<long>(0);

            // A blank query, or one that SearchHelper.GetQuery reduces to an empty string, returns
            // an empty list before the index is queried.
            var helperQuery = SearchHelper.GetQuery(query, 1);
            if (helperQuery.Length == 0)
                return new List<long>(0);

            var result = new List<long>();

            var searchQueryRequest = new SearchQueryRequest()
            {
                Query = SearchQueryParserHelper.Parse(helperQuery, "*"),
                Offset = 0,
                Size = 1_000_000,
                Fields = new List<string>()
                {
                    "id"
                },
            };
            var documents = _memoryDocument.Search(searchQueryRequest);
            if (documents.ShardResult != null)
            {
                foreach (var doc in documents.ShardResult)
                {
                    if (doc.FoundDocs != null)
                    {
                        // long.Parse throws if an ExternalId is not numeric. Distinct applies only
                        // within one shard's hits, so ids are not deduplicated across shards.
                        var ids = doc.FoundDocs.Select(x => long.Parse(x.Value.ExternalId)).Distinct();
                        result.AddRange(ids);
                    }
                }
            }

            return result;
        }
    }
}
