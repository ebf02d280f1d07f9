/*
 * Message carrying the ids of users whose space should be calculated.
 */
using System.Collections.Generic;
using System.Text.Json.Serialization;

namespace Storage.Server.Contracts.UserQuotas;

public sealed class CalculateUserSpaceMessage
{
  public List<long> UserIds { get; set; }
}
