/*
 * Password rules for external links: a minimum length and three boolean requirements.
 */
using System.Text.Json.Serialization;

namespace Storage.Server.Contracts.ServerSettings;

public sealed class ExternalLinkRulePassword
{
  public int MinLength { get; set; }
  
  public bool IsDigit { get; set; }
  
  public bool IsLow { get; set; }
  
  public bool IsHigh { get; set; }

  /// <summary>
  /// Returns an independent copy, since all four values are value types.
  /// </summary>
  public ExternalLinkRulePassword Clone()
  {
    return new ExternalLinkRulePassword
    {
      MinLength = MinLength,
      IsDigit = IsDigit,
      IsLow = IsLow,
      IsHigh = IsHigh
    };
  }
}
