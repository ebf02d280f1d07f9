/*
 * Display settings for one field: order, visibility flags and display name.
 */
using System.Text.Json.Serialization;

namespace Storage.Server.Contracts.Views
{
  public sealed class GenericFieldView
  {
    public int Order { get; set; }
    public bool Display { get; set; }
    public bool IsVisible { get; set; }
    public string DisplayName { get; set; }
  }
}
