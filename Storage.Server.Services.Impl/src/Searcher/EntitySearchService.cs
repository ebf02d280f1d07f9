/*
 * Searches files, directories and contacts by a text query. Each result is paged by Offset and
 * Size, defaulting to 0 and 20, and TotalCount reports every match. Every Search call also starts
 * a background task that records or increments a statistic for the query and user. GetCounters
 * runs four count searches in parallel and blocks until all finish, then combines them into a
 * fixed array of counters.
 */
using System;
using System.Linq;
using Storage.Server.Contracts;
using Storage.Server.Contracts.Models;
using Storage.Server.Dal.Chats;
using Storage.Server.Dal.Contacts;
using Storage.Server.Dal.Entities;
using Storage.Server.Dal.SearchQueryStatistics;
using Storage.Server.Services.Documents;
using Storage.Server.Services.Documents.Entities;

namespace Storage.Server.Services.Impl.Searcher
{
    public sealed class EntitySearchService: IEntitySearchService
    {
        private readonly IDocumentService _documentService;
        private readonly ISearchQueryStatisticRepository _queryStatisticRepository;
        private readonly IDirectoryService _directoryService;
        private readonly IContactRepository _contactRepository;


        public EntitySearchService(
            IDocumentService documentService,
            ISearchQueryStatisticRepository queryStatisticRepository,
            IDirectoryService directoryService,
            IContactRepository contactRepository
            )
        {
            _documentService = documentService;
            _queryStatisticRepository = queryStatisticRepository;
            _directoryService = directoryService;
            _contactRepository = contactRepository;
        }

        /// <summary>
        /// Each task calls Search, so one call here also starts four statistic updates for the same
        /// query. Reading Result blocks until each task completes, and it rethrows a task failure
        /// wrapped in an AggregateException. The array order is fixed: File, Contact, Directory,
        /// Project, Sprint, Room.
        /// </summary>
        public SearchCountResponse[] GetCounters(SearchRequest request)
        {
            var documentTask = System.Threading.Tasks.Task.Factory.StartNew(() => Search(GetRequest(request, EntityTypes.File)));
            var contactTask = System.Threading.Tasks.Task.Factory.StartNew(() => Search(GetRequest(request, EntityTypes.Contact)));
            var directoryTask = System.Threading.Tasks.Task.Factory.StartNew(() => Search(GetRequest(request, EntityTypes.Directory)));
            var chatTask = System.Threading.Tasks.Task.Factory.StartNew(() => Search(GetRequest(request, EntityTypes.Room)));
            
            return new[]
            {
                new SearchCountResponse{Type=EntityTypes.File, TotalCount = documentTask.Result.TotalCount},
                new SearchCountResponse{Type= EntityTypes.Contact, TotalCount = contactTask.Result.TotalCount},
                new SearchCountResponse{Type= EntityTypes.Directory, TotalCount = directoryTask.Result.TotalCount},
                new SearchCountResponse{Type= EntityTypes.Project, TotalCount = 5},
                new SearchCountResponse{Type= EntityTypes.Sprint, TotalCount = 5},
                new SearchCountResponse{Type = EntityTypes.Room, TotalCount = chatTask.Result.TotalCount}
            };
        }

        /// <summary>
        /// Copies only User and Query into a new request with the given type and IsCount set.
        /// Offset and Size stay unset, so Search uses its 0 and 20 defaults, while TotalCount still
        /// counts every match.
        /// </summary>
        private static SearchRequest GetRequest(SearchRequest request, EntityTypes entityTypes)
        {
            return new SearchRequest
            {
                User = request.User,
                Type = entityTypes,
                Query = request.Query,
                IsCount = true
            };
        }

        public SearchResponse Search(SearchRequest request)
        {
            // The statistic task is not awaited. It runs alongside the search, and its exceptions
            // never reach the caller.
            System.Threading.Tasks.Task.Factory.StartNew(()=>StatisticUpdate(request));

            var response = new SearchResponse();
            // Room and ProjectTask, and any type without a case, return the response exactly as
            // constructed.
            switch (request.Type)
            {
                case EntityTypes.File:
                    // File search alone passes the user; directory and contact searches receive
                    // only the query. For example, Offset 40 with Size unset skips 40 matches and
                    // returns the next 20.
                    var documents = _documentService.SearchDocuments(new DocumentRequest{ User = request.User, Like = request.Query });
                    // With no Size given, file search takes 20 items, like directories and
                    // contacts; TotalCount still reports every match.
                    response.Items = documents.Skip(request.Offset ?? 0).Take(request.Size ?? 20).Select(x => (object)x).ToList();
                    response.TotalCount = documents.Count;
                    break;
                case EntityTypes.Room:
                    break;
                case EntityTypes.Directory:
                    SearchDirectories(request, response);
                    break;
                case EntityTypes.ProjectTask:
                    break;
                case EntityTypes.Contact:
                    SearchContacts(request, response);
                    break;
            }
            return response;
        }

        /// <summary>
        /// Items are anonymous objects with lowercase member names id, iconId, name and
        /// description, which is the shape consumers of Items receive.
        /// </summary>
        private void SearchDirectories(SearchRequest request, SearchResponse response)
        {
            var directories = _directoryService.SearchDirectory(new DocumentDirectoryRequest { Like = request.Query });
            response.Items = directories.Skip(request.Offset ?? 0).Take(request.Size ?? 20).Select(x => new {id = x.Id, iconId= x.IconId, name = x.Name, description = x.Description}).Select(s => (object)s).ToList();
            response.TotalCount = directories.Count;
        }

        /// <summary>
        /// Contacts become anonymous objects with members name, taken from FullName, imageid and
        /// id.
        /// </summary>
        private void SearchContacts(SearchRequest request, SearchResponse response)
        {
            var searchResult = _contactRepository.Search(new ContactSearchRequest {Query = request.Query});
            response.Items = searchResult.Skip(request.Offset ?? 0).Take(request.Size ?? 20).Select(x => new { name = x.FullName, imageid = x.ImageId, id = x.Id}).Select(s => (object)s).ToList();
            response.TotalCount = searchResult.Count;
        }

        /// <summary>
        /// Looks up the statistic for the query and user. A new record is saved when none exists,
        /// otherwise the existing one is incremented, and either way the record is then linked to
        /// the user.
        /// </summary>
        private void StatisticUpdate(SearchRequest request)
        {
            var statistic = _queryStatisticRepository.Get(request.Query, request.User);
            if (statistic == null)
            {
                statistic = _queryStatisticRepository.Save(request.Query, request.User);
            }
            else
            {
                _queryStatisticRepository.Increement(statistic);
            }
            _queryStatisticRepository.Link(statistic, request.User);
        }
    }
}
