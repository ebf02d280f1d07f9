using System.Collections.Generic;
using System.Linq;
using Bsa.Search.Core.Rest;
using Microsoft.Extensions.Logging;
using Service.Registry.Common;
using Storage.Server.Contracts.Services;
using Storage.Server.Services.SystemMonitoring;
using Storage.Server.Services.SystemMonitoring.Entities;

namespace Storage.Server.Services.Impl.SystemMonitoring
{
    // Queries every registered search node for its GetInfo() and index-readiness state.
    public sealed class SearchIndexMonitoringService : ISearchIndexMonitoringService
    {
        private readonly IServiceRegistryFactory _serviceRegistryFactory;

        private readonly ILogger _logger;

        public SearchIndexMonitoringService(IServiceRegistryFactory serviceRegistryFactory,
            ILogger<SearchIndexMonitoringService> logger)
        {
            _serviceRegistryFactory = serviceRegistryFactory;
            _logger = logger;
        }

        /// <summary>
        /// Returns one status per index (Email, Contact, Documents), each with one entry per node;
        /// node numbers are 1-based in registry order.
        /// </summary>
        public IReadOnlyList<SearchIndexStatus> GetStatuses()
        {
            var indexes = new[]
            {
                (Key: "Email", IndexName: IndexSettings.EmailMessages),
                (Key: "Contact", IndexName: IndexSettings.Contacts),
                (Key: "Documents", IndexName: IndexSettings.Documents),
            };

            List<ISearchService> services = null;
            string cannotCreate = null;
            try
            {
                // A failure here must not abort monitoring; its message is kept so every index
                // reports it as the node error.
                services = _serviceRegistryFactory.CreateAllRest<ISearchService, SearchService>(null);
            }
            catch (System.Exception e)
            {
                _logger.LogWarning(e, "Can not get search services: {Message}", e.Message);
                cannotCreate = e.Message;
            }

            // GetInfo() is index-independent — query it once per node, not once per node+index.
            var infos = new List<string>();
            // infos stays index-aligned with services, so infos[i] always belongs to services[i]
            // below.
            if (services != null)
                foreach (var service in services)
                    infos.Add(TryGetInfoJson(service, _logger));

            var result = new List<SearchIndexStatus>();
            foreach (var item in indexes)
            {
                var nodes = new List<SearchIndexNodeStatus>();
                // With no node to ask, a single placeholder node 1 carries the error so the index
                // still appears in the result.
                if (services == null || services.Count == 0)
                    nodes.Add(new SearchIndexNodeStatus { Node = 1, Error = cannotCreate ?? "Search service is not registered" });
                else
                    for (var i = 0; i < services.Count; i++)
                        nodes.Add(ReadNode(i + 1, services[i], item.IndexName, infos[i], _logger));

                result.Add(new SearchIndexStatus { Key = item.Key, IndexName = item.IndexName, Nodes = nodes });
            }
            return result;
        }

        /// <summary>
        /// Never throws for IsReady or IsExists failures; errors end up on the returned node or in
        /// the log.
        /// </summary>
        internal static SearchIndexNodeStatus ReadNode(int number, ISearchService service, string indexName,
            string infoJson, ILogger logger)
        {
            var node = new SearchIndexNodeStatus { Node = number, InfoJson = infoJson };

            // Availability and readiness come from an explicit IsReady: a connection error means the
            // node is unavailable, while false means the node answered but the index has not loaded.
            try
            {
                node.IsReady = service.IsReady(indexName);
                node.IsAvailable = true;
            }
            catch (System.Exception e)
            {
                if (logger != null) logger.LogWarning(e, "Search node {Node} is unavailable for index {Index}: {Message}", number, indexName, e.Message);
                node.Error = e.Message;
                // An unreachable node skips the existence check, leaving Exists at its default.
                return node;
            }

            // IsExists is a separate, additive check; a failure here must not mask readiness.
            try
            {
                // SearchService (the REST implementation) exposes IsExists; other implementations of the
                // search-service contract need not.
                if (service is SearchService restSearchService)
                    node.Exists = restSearchService.IsExists(indexName);
            }
            catch (System.Exception e)
            {
                if (logger != null) logger.LogWarning(e, "Search node {Node}: can not check index {Index}: {Message}", number, indexName, e.Message);
            }
            return node;
        }

        // GetInfo() is looked up by reflection, so services that do not expose it yield null.
        internal static string TryGetInfoJson(object service, ILogger logger)
        {
            try
            {
                // Only a public parameterless GetInfo is found; a missing method yields null
                // rather than an exception.
                var method = service.GetType().GetMethod("GetInfo", System.Type.EmptyTypes);
                var info = method?.Invoke(service, null);
                return info == null ? null : Newtonsoft.Json.JsonConvert.SerializeObject(info);
            }
            catch (System.Exception e)
            {
                if (logger != null) logger.LogWarning(e, "Can not get search info: {Message}", e.Message);
                return null;
            }
        }
    }
}
