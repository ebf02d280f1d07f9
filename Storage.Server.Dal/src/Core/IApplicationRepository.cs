/*
 * Declares Application records: upsert, read by id, find by key with optional customer, or list
 * all.
 */
using System.Collections.Generic;
using Storage.Server.Contracts.Models;

namespace Storage.Server.Dal.Core;

public interface IApplicationRepository
{
    Application Upsert(Application application);
    Application Get(int id);
    Application Find(string key, long? customerId = null);
    List<Application> GetAll();
}
