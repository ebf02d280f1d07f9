/*
 * Declares encoding a payload dictionary into a token string, decoding a token to a string, and
 * two GetPayload overloads returning a string-object tuple.
 */
using System;
using System.Collections.Generic;
using Storage.Server.Contracts.Entities;
using Storage.Server.Contracts.Documents;
using Storage.Server.Dal.Files.Entities;
using Storage.Server.Contracts.Models;

namespace Storage.Server.Services.Documents
{
    public interface IJwtManager
    {
        string Encode(IDictionary<string, object> payload);

        string Decode(string token);

        Tuple<string, object> GetPayload(GetPayloadRequest request);

        Tuple<string, object> GetPayload(string fileName, string mimeType, LinkItem link, User user, LinkDataModel dataModel);
    }
}
