/*
 * Declares the token contract; besides encoding and decoding, two GetPayload overloads build a
 * string and object pair, one from a single request object and one from a file name, MIME type,
 * link, user and link data.
 */
using Storage.Server.Contracts.Entities;
using Storage.Server.Contracts.Models;
using System;
using System.Collections.Generic;

namespace Storage.Server.Services.Documents;

public interface IJwtManager
{
    /// <summary>
    /// Закодировать словарь
    /// </summary>
    string Encode(IDictionary<string, object> payload);

    /// <summary>
    /// Декодировать токен
    /// </summary>
    string Decode(string token);
    Tuple<string, object> GetPayload(GetPayloadRequest request);
    Tuple<string, object> GetPayload(string fileName, string mimeType, LinkItem link, User user, LinkDataModel dataModel);
}
