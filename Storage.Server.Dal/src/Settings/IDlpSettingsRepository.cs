/*
 * Declares list, get, upsert and delete for DLP settings entities, each taking an optional session
 * context that defaults to null.
 */
using System.Collections.Generic;
using Storage.Server.Dal.Settings.Entities;

namespace Storage.Server.Dal.Settings;

public interface IDlpSettingsRepository
{
    List<DlpSettingsEntity> GetList(long? customerId, ISessionContext session = null);

    DlpSettingsEntity GetById(long id, ISessionContext session = null);

    long Upsert(DlpSettingsEntity item, ISessionContext session = null);

    void Delete(long id, ISessionContext session = null);
}
