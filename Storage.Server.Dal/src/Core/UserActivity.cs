/*
 * One dated row of a customer's Visitors, Auths, Documents and Files numbers plus a Count.
 */
using System;

namespace Storage.Server.Dal.Core;

public sealed class UserActivity
{
    public DateTime Date { get; set; }

    public int CustomerId { get; set; }

    public int Visitors { get; set; }

    public int Auths { get; set; }

    public int Documents { get; set; }

    public int Files { get; set; }

    public int Count { get; set; }
}
