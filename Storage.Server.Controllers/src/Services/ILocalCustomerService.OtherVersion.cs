/*
 * Contract for customer operations done on behalf of a given User. It covers listing by request,
 * reading info by id with an optional extended form, adding, updating and deleting. It also
 * applies settings together with the request's ApiContext, starts an LDAP sync and provides
 * CreateEmails with an optional id.
 */
using Storage.Server.Contracts.Models;
using Microsoft.AspNetCore.Mvc;
using Storage.Server.Contracts.Entities;
using Storage.Server.Controllers.Models.Customer;
using Storage.Server.Controllers.Models.V2.Customers;

namespace Storage.Server.Controllers.Services
{
    public interface ILocalCustomerService
    {
        object GetList(GetCustomersRequest request, User user);
        Customer CreateEmails(User user, int? id = null);
        CustomerInfoModel GetInfo(User user, int id, bool extended = false);
        void Delete(int id, User user);
        void Update(CustomerInfoModel customer, User user);
        CustomerInfoModel Add(CustomerInfoModel customer, User user);
        object SetSettings([FromBody] SetCustomerSettingsModel settings, User user, ApiContext apiContext);
        void StartLdapSync(int customerId, User user);
    }
}
