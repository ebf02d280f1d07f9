namespace Storage.Server.Controllers.Controllers.DoesNotUsed;

/// <summary>
/// A widget as WidgetsController lists it; IsVisible is set when the user has added it.
/// </summary>
public sealed class WidgetDataModel
{
    public int Id { get; set; }

    public string Name { get; set; }

    public int Type { get; set; }

    public bool IsVisible { get; set; }
}
