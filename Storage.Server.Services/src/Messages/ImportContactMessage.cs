/*
 * Batch of contacts to import, with an optional UserId that may be null.
 */
using System.Collections.Generic;
using Storage.Server.Services.Entities;

namespace Storage.Server.Services.Messages
{ public sealed class ImportContactMessage
    {
        public List<ImportContact> Contacts { get; set; }
        public long? UserId { get; set; }
    }}
