/*
 * Reaction counters. Each item has a count, an id and an integer type, and the model holds a list
 * of these items.
 */
using System.Collections.Generic;

namespace Storage.Server.Controllers.Controllers.Entities;

public sealed class UserReactionCounterModel
{
    public long Count { get; set; }

    public long Id { get; set; }

    public int Type { get; set; }
}

public sealed class UserReactionModel
{
    public List<UserReactionCounterModel> Items { get; set; }
}
