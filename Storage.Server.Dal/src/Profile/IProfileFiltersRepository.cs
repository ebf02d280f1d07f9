/*
 * Contract for the counters behind the user list filters. Several filters come in two forms, one
 * for a single customer id returning ProfileCountedFilter items and one for a set of customer ids
 * returning CounterContainer values.
 */
using System.Collections.Generic;
using System.Threading.Tasks;
using Storage.Server.Contracts.Chat.V2.Users;
using Storage.Server.Contracts.Models;
using Storage.Server.Dal.Profile.Entities;
using Storage.Server.Dal.Users;

namespace Storage.Server.Dal.Profile;

/// <summary>
/// Counters behind the filters of the user list.
/// </summary>
public interface IProfileFiltersRepository
{
    List<ProfileCountedFilter> GetDepartmentsFilter(int customerId);

    Task<List<ProfileCountedFilter>> GetEmailActivationFilterAsync(int customerId);

    Task<IEnumerable<CounterContainer<EmailActivationStatus>>> GetEmailActivationFilterAsync(ICollection<int> customerIds);

    IEnumerable<CounterContainer<UserPositionItem>> GetPositionFilter(ICollection<int> customerIds, int count, int offset, string like);

    IEnumerable<CounterContainer<User>> GetSupervisorFilter(ICollection<int> customerIds, int count, int offset, string like);

    List<ProfileCountedFilter> GetUserStatusFilter(int customerId);

    IEnumerable<CounterContainer<UserStatus>> GetUserStatusFilter(ICollection<int> customerIds);

    int GetUserTypeFilter(UserType userType, ICollection<int> customerIds);

    /// <summary>
    /// ProfileFiltersRepository implements this with one query that fills all the counters at once.
    /// </summary>
    Task<UserAttributeCounters> GetUserAttributeCountersAsync(ICollection<int> customerIds);

    IEnumerable<CounterContainer<Customer>> GetCustomerFilter(ICollection<int> customerIds, int count, int offset, string like);
}
