/*
 * Provides extension methods that turn a Contact into an index document for the in-memory index or
 * the remote REST index. Both mappings write the same field names, so the two backends get the
 * same searchable fields. The helpers also page bulk index and delete requests to a search service
 * and build the search request that ContactsIndexingService sends.
 */
using Bsa.Search.Core.Documents;
using Bsa.Search.Core.Rest;
using Bsa.Search.Core.Rest.Entities;
using Newtonsoft.Json;
using Storage.Server.Contracts.Chat.V2.Contacts;
using Storage.Server.Contracts.Entities;
using Storage.Server.Contracts.Helpers;
using Storage.Server.Services.Impl.Helpers;
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;

namespace Storage.Server.Services.Impl.Searcher
{
    public static class MergeHelpers
    {
        /// <summary>
        /// Sends items in pages of 100. `page` holds the offset, not a page number. Example: 250
        /// items go out as 100, 100 and 50; Skip(300) then yields nothing and the loop ends. Empty
        /// items send no request.
        /// </summary>
        public static void Save(this ISearchService documentSearchService, string indexName, List<IndexDocumentData> items)
        {
            ArgumentNullException.ThrowIfNull(documentSearchService, nameof(documentSearchService));

            var pageSize = 100;
            int page = 0;
            var documents = items.Skip(page).Take(pageSize);
            while (documents.Any())
            {
                var request = new IndexingDocumentBulkRequest()
                {
                    IndexName = indexName,
                    Items = documents.ToList()
                };

                documentSearchService.Indexing(request);

                page += pageSize;

                documents = items.Skip(page).Take(pageSize);
            }
        }

        /// <summary>
        /// Pages ids in the same way as Save. Each page is materialized into an array, so the
        /// emptiness test and the request use the same snapshot of the page.
        /// </summary>
        public static void Delete(this ISearchService documentSearchService, string indexName, List<string> ids)
        {
            ArgumentNullException.ThrowIfNull(documentSearchService, nameof(documentSearchService));

            var pageSize = 100;
            int page = 0;
            var pageIds = ids.Skip(page).Take(pageSize).ToArray();
            while (pageIds.FastAny())
            {
                var request = new DeleteDocumentRequest()
                {
                    IndexName = indexName,
                    Ids = pageIds.ToList()
                };

                documentSearchService.DeleteDocument(request);

                page += pageSize;

                pageIds = ids.Skip(page).Take(pageSize).ToArray();
            }
        }

        /// <summary>
        /// The document id and "ContactId" are both the invariant-culture form of Id. Null values
        /// become empty strings, and "FullName" comes from Extensions.GetFullName, while
        /// "displayname" is the raw FullName property.
        /// </summary>
        public static IndexDocument MapAddDynamicDocument(this Contact item)
        {
            ArgumentNullException.ThrowIfNull(item, nameof(item));

            var document = new IndexDocument(item.Id.ToString(CultureInfo.InvariantCulture));
            document.Add(new IndexField("Email", item.Email ?? string.Empty));

            document.Add(new IndexField("ContactId", item.Id.ToString(CultureInfo.InvariantCulture)));
            document.Add(new IndexField("UserId", item.UserId?.ToString(CultureInfo.InvariantCulture) ?? string.Empty));

            document.Add(new IndexField("Jid", item.Jid ?? string.Empty));
            document.Add(new IndexField("Login", item.Login ?? string.Empty));

            document.Add(new IndexField("Address", item.Address ?? string.Empty));
            document.Add(new IndexField("FullName", Extensions.GetFullName(item) ?? string.Empty));
            document.Add(new IndexField("displayname", item.FullName ?? string.Empty));

            document.Add(new IndexField("PhoneNumber", item.PhoneNumber ?? string.Empty));
            document.Add(new IndexField("Dossier", item.Notes ?? string.Empty));

            document.Add(new IndexField("Comment", item.Comment ?? string.Empty));

            document.Add(new IndexField("BirthDate", item.BirthDate?.ToString(CultureInfo.InvariantCulture) ?? string.Empty));

            // Position and Company are added only when Json is non-empty and deserializes to a
            // non-null object. Malformed JSON makes JsonConvert throw, which aborts the mapping.
            if (!string.IsNullOrEmpty(item.Json))
            {
                var additional = JsonConvert.DeserializeObject<ContactAdditional>(item.Json);
                if (additional != null)
                {
                    document.Add(new IndexField("Position", additional.Position ?? string.Empty));
                    document.Add(new IndexField("Company", additional.Company ?? string.Empty));
                }
            }

            return document;
        }

        /// <summary>
        /// The query goes through SearchHelper.GetQuery with argument 3. The requested fields are
        /// the search field plus "id", and Count caps the hits at one million.
        /// ContactsIndexingService passes "*" as the field.
        /// </summary>
        public static SearchDocumentRequest GetDocumentRequest(this string query, string field, string indexName)
        {
            return new SearchDocumentRequest
            {
                Query = SearchHelper.GetQuery(query, 3),
                IndexName = indexName,
                Field = field,
                Fields = new List<string> { field, "id" },
                Count = 1_000_000
            };
        }

        /// <summary>
        /// Writes the same fields as MapAddDynamicDocument, except that UserId and Jid keep a null
        /// value instead of becoming empty strings.
        /// </summary>
        public static IndexDocumentData MapAddDynamicDocumentData(this Contact item)
        {
            ArgumentNullException.ThrowIfNull(item, nameof(item));

            var fields = new List<IndexFieldData>()
            {
                new IndexFieldData()
                {
                    Name = "Email",
                    Value = item.Email ?? string.Empty
                },
                new IndexFieldData()
                {
                    Name = "ContactId",
                    Value = item.Id.ToString(CultureInfo.InvariantCulture)
                },
                new IndexFieldData()
                {
                   Name = "UserId",
                   Value = item.UserId?.ToString(CultureInfo.InvariantCulture),
                },
                new IndexFieldData()
                {
                    Name = "Jid",
                    Value = item.Jid
                },
                new IndexFieldData()
                {
                    Name = "Login",
                    Value = item.Login ?? string.Empty
                },


                new IndexFieldData()
                {
                    Name = "Address",
                    Value = item.Address ?? string.Empty
                },
                new IndexFieldData()
                {
                    Name = "FullName",
                    Value = Extensions.GetFullName(item) ?? string.Empty
                },
                new IndexFieldData()
                {
                    Name = "displayname",
                    Value = item.FullName ?? string.Empty
                },



                new IndexFieldData()
                {
                    Name = "PhoneNumber",
                    Value = item.PhoneNumber ?? string.Empty
                },
                new IndexFieldData()
                {
                    Name = "Dossier",
                    Value = item.Notes ?? string.Empty
                },


                new IndexFieldData()
                {
                    Name = "Comment",
                    Value = item.Comment ?? string.Empty
                },


                new IndexFieldData()
                {
                    Name = "BirthDate",
                    Value = item.BirthDate?.ToString(CultureInfo.InvariantCulture) ?? string.Empty
                }
            };

            if (!string.IsNullOrEmpty(item.Json))
            {
                var additional = JsonConvert.DeserializeObject<ContactAdditional>(item.Json);
                if (additional != null)
                {
                    fields.Add(new IndexFieldData() { Name = "Position", Value = additional.Position ?? string.Empty });
                    fields.Add(new IndexFieldData() { Name = "Company", Value = additional.Company ?? string.Empty });
                }
            }

            // Overwrite is set on every document this method produces.
            var document = new IndexDocumentData()
            {
                Id = item.Id.ToString(CultureInfo.InvariantCulture),
                Overwrite = true,
                Fields = fields
            };

            return document;
        }
    }
}
