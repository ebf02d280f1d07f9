/*
 * Indexes, deletes and searches contacts on a set of remote search servers taken from the service
 * registry. Index and Delete map each contact into a document or id, fill a shared buffer and send
 * it to every server in parallel once it passes 200 entries, then send the rest. Search builds a
 * request over all fields and returns the numeric ids of the hits. Every call works on the
 * `_searchServices` list, which IsReady reloads from the registry until all servers report the
 * contacts index ready. The constructor triggers that check once in the background.
 */
using Bsa.Msa.Common.Helpers;
using Bsa.Msa.Common.Settings;
using Bsa.Search.Core.Rest;
using Bsa.Search.Core.Rest.Entities;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.Logging;
using Newtonsoft.Json;
using Service.Registry.Common;
using Storage.Server.Contracts.Chat.V2.Contacts;
using Storage.Server.Contracts.Entities;
using Storage.Server.Contracts.Helpers;
using Storage.Server.Contracts.Services;
using Storage.Server.Services.Impl.Common;
using Storage.Server.Services.Impl.Helpers;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;

namespace Storage.Server.Services.Impl.Searcher
{
    public sealed class ContactsIndexingService : IContactsIndexingService
    {
        private readonly IServiceRegistryFactory _serviceRegistryFactory;
        private readonly ILogger _logger;
        /// <summary>
        /// Replaced by a fresh registry list on every readiness check. Index, Delete and
        /// DropAndCreate fan out over all entries, while searches go through RandomService.RunFunc.
        /// </summary>
        private List<ISearchService> _searchServices;
        /// <summary>
        /// Set only when a non-empty list had every server report the contacts index ready. While
        /// it is false, each Index and Search call queries the registry again.
        /// </summary>
        private bool _isReadyCall;

        public ContactsIndexingService(IServiceRegistryFactory serviceRegistryFactory, ILoggerFactory factory)
        {
            _serviceRegistryFactory = serviceRegistryFactory;
            _logger = factory.CreateLogger<ContactsIndexingService>();

            // Forces a readiness check on a thread-pool task, so construction does not wait on the
            // registry or the search servers. The task is not awaited, so its outcome is not seen
            // here.
            Task.Factory.StartNew(() =>
            {
                IsReady(true);
            }, CancellationToken.None, TaskCreationOptions.None, TaskScheduler.Default);
        }

        private void Indexing(string indexName, List<IndexDocumentData> contacts)
        {
            // Every server gets the same request in parallel. A failure on one server does not
            // stop the others; all exceptions are collected and rethrown together as one
            // AggregateException.
            var exceptions = new ConcurrentQueue<Exception>();
            Parallel.ForEach(_searchServices, (service) =>
            {
                try
                {
                    service.Indexing(new IndexingDocumentBulkRequest()
                    {
                        IndexName = indexName,
                        Items = contacts
                    });
                }
                catch (Exception exc) { exceptions.Enqueue(exc); }
            });

            if (exceptions.IsEmpty == false)
                throw new AggregateException(exceptions);

            // Emptying the caller's buffer lets Index and Delete reuse it for the next batch. This
            // line runs only when every server succeeded, so after a throw the batch is still in
            // the list.
            contacts.Clear();
        }

        private void Deleting(string indexName, List<string> contacts)
        {
            var exceptions = new ConcurrentQueue<Exception>();
            Parallel.ForEach(_searchServices, (service) =>
            {
                try
                {
                    service.DeleteDocument(new DeleteDocumentRequest
                    {
                        IndexName = indexName,
                        Ids = contacts
                    });
                }
                catch (Exception exc) { exceptions.Enqueue(exc); }
            });

            if (exceptions.IsEmpty == false)
                throw new AggregateException(exceptions);

            contacts.Clear();
        }

        /// <summary>
        /// Ids come from the same mapping Index uses, so they match the document ids written there.
        /// The buffer is flushed when it passes 200, that is at the 201st id.
        /// </summary>
        public void Delete(List<Contact> contacts)
        {
            ArgumentNullException.ThrowIfNull(contacts, nameof(contacts));

            var ids = new List<string>(200);
            foreach (var contact in contacts)
            {
                var document = contact.MapAddDynamicDocumentData();
                ids.Add(document.Id);
                if (ids.Count > 200)
                    Deleting(IndexSettings.Contacts, ids);
            }
            // Sends the remainder. Deleting empties the list after each batch, so ids that were
            // already sent are not sent twice.
            if (ids.Count > 0)
                Deleting(IndexSettings.Contacts, ids);
        }

        private static SearchDocumentRequest GetDocumentRequest(string query, string indexName)
        {
            return MergeHelpers.GetDocumentRequest(query, "*", indexName);
        }

        /// <summary>
        /// A null or empty query returns an empty list without contacting any server. Otherwise the
        /// request searches field "*" of the contacts index.
        /// </summary>
        public List<long> Search(string query)
        {
            if (string.IsNullOrEmpty(query))
                return new List<long>();

            var indexName = IndexSettings.Contacts;
            var docR = GetDocumentRequest(query, indexName);
            var ids = GetIds(docR);

            return ids.FastAny() ? ids : new List<long>(0);
        }

        private List<long> GetIds(SearchDocumentRequest docR)
        {
            // Reloads the server list unless an earlier check found every server ready.
            IsReady();

            var result = new List<long>();
            try
            {
                // Any exception from the search call or from reading its hits is swallowed, and
                // the ids gathered so far (possibly none) are returned. Hits whose Id does not
                // parse as a long are skipped.
                var searchResult = RandomService.RunFunc(_searchServices, (searchService) => searchService.Search(docR));
                foreach (var doc in searchResult.Hits)
                {
                    if (long.TryParse(doc.Id, out long id))
                    {
                        result.Add(id);
                    }
                }
            }
            catch (Exception) { }

            return result;
        }

        public void Index(List<Contact> contacts)
        {
            ArgumentNullException.ThrowIfNull(contacts, nameof(contacts));

            var items = new List<IndexDocumentData>(200);
            IsReady();

            foreach (var contact in contacts)
            {
                if (contact is null)
                    continue;
                var document = contact.MapAddDynamicDocumentData();

                items.Add(document);

                // Example: 450 contacts go out as batches of 201 and 201, then 48 after the loop,
                // because Indexing empties the list after each batch. Null contacts are skipped
                // and do not count.
                if (items.Count > 200)
                    Indexing(IndexSettings.Contacts, items);
            }

            if (items.Count > 0)
                Indexing(IndexSettings.Contacts, items);
        }

        private void IsReady(bool force = false)
        {
            // The non-short-circuit `|` evaluates both operands. The block runs when readiness is
            // unconfirmed or force is set, and it replaces the service list each time it runs.
            if (_isReadyCall == false | force == true)
            {
                _searchServices = _serviceRegistryFactory.CreateAllRest<ISearchService, Bsa.Search.Core.Rest.SearchService>();

                var errors = 0;
                foreach (var send in _searchServices)
                {
                    try
                    {
                        // `errors` counts the servers that answer ready. A server that throws is
                        // logged and counted as not ready.
                        var isReady = send.IsReady(IndexSettings.Contacts);
                        if (isReady)
                            errors++;
                    }
                    catch (Exception exc)
                    {
                        _logger.LogError(exc, "{EMessage}", exc.Message);
                    }
                }

                // An empty server list leaves the flag false, so the registry is queried again on
                // the next call.
                if (_searchServices.Count > 0 && errors == _searchServices.Count)
                    _isReadyCall = true;
            }
        }

        /// <summary>
        /// Recreates the contacts index on each server in the list stored by the last readiness
        /// check, without running IsReady first. Failures are logged and then rethrown together
        /// after the parallel loop.
        /// </summary>
        public void DropAndCreate()
        {
            var exceptions = new ConcurrentQueue<Exception>();

            if (_searchServices.FastAny())
            {
                Parallel.ForEach(_searchServices, (service) =>
                {
                    try
                    {
                        service.CreateIndex(IndexSettings.Contacts);
                    }
                    catch (Exception exc)
                    {
                        _logger.LogError(exc, "{EMessage}", exc.Message);
                        exceptions.Enqueue(exc);
                    }
                });
            }

            if (exceptions.IsEmpty == false)
                throw new AggregateException(exceptions);
        }
    }
}
