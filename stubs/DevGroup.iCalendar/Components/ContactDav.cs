// Stand-in for DevGroup.iCalendar (not served by any registry): the ORGANIZER property.
namespace DevGroup.iCalendar.Components;

/// <summary>An organizer: e-mail (written as mailto:) and common name.</summary>
public class ContactDav
{
    public string Name { get; set; }

    public string Email { get; set; }
}
