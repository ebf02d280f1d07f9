using Storage.Server.Dal.Import.Entities;

namespace Storage.Server.Dal.Import;

/// <summary>
/// LDAP synchronisation schedule of an organisation.
/// </summary>
public interface ILdapSyncScheduleRepository
{
    LdapSyncSchedule Get(int customerId);

    void SetLastDate(LdapSyncSchedule schedule);
}
