using System.Collections.Generic;

namespace Storage.Server.Services.Customers.Entities;

/// <summary>
/// Request for a page of customers (tenants).
/// </summary>
public sealed class GetCustomerListRequest
{
    /// <summary>
    /// Page size.
    /// </summary>
    public int Count { get; set; }

    /// <summary>
    /// How many customers to skip.
    /// </summary>
    public int Offset { get; set; }

    /// <summary>
    /// Text the company name or title contains.
    /// </summary>
    public string Query { get; set; }

    /// <summary>
    /// Only these customers are listed when set.
    /// </summary>
    public List<int> CustomersFilter { get; set; }

    /// <summary>
    /// Customer put first in the list.
    /// </summary>
    public int? ForceCustomerId { get; set; }

    /// <summary>
    /// Customers whose subtrees are left out.
    /// </summary>
    public List<int> SkipCustomers { get; set; }
}
