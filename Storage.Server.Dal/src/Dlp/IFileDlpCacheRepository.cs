/*
 * Declares a cache of DLP scan results, found by file hash, size, scan action and optional
 * customer, and upserted.
 */
using System.Collections.Generic;
using Storage.Server.Contracts.Dlp;
using Storage.Server.Dal.Dlp.Entities;

namespace Storage.Server.Dal.Dlp;

public interface IFileDlpCacheRepository
{
    List<FileDlpCacheEntity> Get(
        string hash,
        long size,
        DlpScanActions action,
        long? customerId,
        ISessionContext session = null);

    void Upsert(
        FileDlpCacheEntity item,
        ISessionContext session = null);
}
