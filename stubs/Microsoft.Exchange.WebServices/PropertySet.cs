// Stand-in for the outside library Microsoft.Exchange.WebServices (EWS Managed API), which no package registry
// serves: the property sets that say which item properties a request loads, and the schemas that name them.

using System.Collections;
using System.Collections.Generic;

namespace Microsoft.Exchange.WebServices.Data;

/// <summary>The properties a property set starts from.</summary>
public enum BasePropertySet
{
    IdOnly,
    FirstClassProperties
}

/// <summary>The format of an item body.</summary>
public enum BodyType
{
    HTML,
    Text
}

/// <summary>A property an item can have.</summary>
public abstract class PropertyDefinitionBase
{
    protected PropertyDefinitionBase(string uri)
    {
        Uri = uri;
    }

    /// <summary>The EWS name of the property, e.g. "calendar:Start".</summary>
    public string Uri { get; }

    public override string ToString() => Uri;
}

public sealed class PropertyDefinition : PropertyDefinitionBase
{
    internal PropertyDefinition(string uri) : base(uri)
    {
    }
}

/// <summary>The properties a request loads: a base set plus additional properties.</summary>
public sealed class PropertySet : IEnumerable<PropertyDefinitionBase>
{
    private readonly List<PropertyDefinitionBase> _additionalProperties = new();

    public PropertySet(BasePropertySet basePropertySet)
    {
        BasePropertySet = basePropertySet;
    }

    public BasePropertySet BasePropertySet { get; set; }

    public BodyType? RequestedBodyType { get; set; }

    public int Count => _additionalProperties.Count;

    public void Add(PropertyDefinitionBase property)
    {
        if (!_additionalProperties.Contains(property))
            _additionalProperties.Add(property);
    }

    public IEnumerator<PropertyDefinitionBase> GetEnumerator() => _additionalProperties.GetEnumerator();

    IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
}

/// <summary>Properties of every item.</summary>
public class ItemSchema
{
    public static readonly PropertyDefinition Body = new("item:Body");
    public static readonly PropertyDefinition LastModifiedTime = new("item:LastModifiedTime");
    public static readonly PropertyDefinition DateTimeCreated = new("item:DateTimeCreated");
    public static readonly PropertyDefinition Sensitivity = new("item:Sensitivity");
    public static readonly PropertyDefinition Attachments = new("item:Attachments");

    protected ItemSchema()
    {
    }
}

/// <summary>Properties of appointments.</summary>
public class AppointmentSchema : ItemSchema
{
    public static readonly PropertyDefinition Start = new("calendar:Start");
    public static readonly PropertyDefinition End = new("calendar:End");
    public static readonly PropertyDefinition ICalUid = new("calendar:UID");
    public static readonly PropertyDefinition Location = new("calendar:Location");
    public static readonly PropertyDefinition AppointmentSequenceNumber = new("calendar:AppointmentSequenceNumber");
    public static readonly PropertyDefinition RequiredAttendees = new("calendar:RequiredAttendees");
    public static readonly PropertyDefinition OptionalAttendees = new("calendar:OptionalAttendees");
    public static readonly PropertyDefinition LegacyFreeBusyStatus = new("calendar:LegacyFreeBusyStatus");

    protected AppointmentSchema()
    {
    }
}
