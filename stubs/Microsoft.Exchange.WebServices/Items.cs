// Stand-in for the outside library Microsoft.Exchange.WebServices (EWS Managed API), which no package registry
// serves: items, appointments, their attendees and attachments, as a search of the server returns them.

using System;
using System.Collections.ObjectModel;
using System.IO;

namespace Microsoft.Exchange.WebServices.Data;

/// <summary>The sensitivity of an item.</summary>
public enum Sensitivity
{
    Normal,
    Personal,
    Private,
    Confidential
}

/// <summary>The server-side id of an item.</summary>
public sealed class ItemId
{
    public ItemId(string uniqueId)
    {
        UniqueId = uniqueId;
    }

    public string UniqueId { get; }
}

/// <summary>The body of an item.</summary>
public sealed class MessageBody
{
    public BodyType BodyType { get; set; }

    public string Text { get; set; }
}

/// <summary>An e-mail address with a display name.</summary>
public class EmailAddress
{
    public string Name { get; set; }

    public string Address { get; set; }
}

/// <summary>An attendee of a meeting.</summary>
public sealed class Attendee : EmailAddress
{
}

public sealed class AttendeeCollection : Collection<Attendee>
{
}

/// <summary>An attachment of an item.</summary>
public abstract class Attachment
{
    /// <summary>The service the attachment was found through; its content is loaded from there.</summary>
    internal ExchangeService Service { get; init; }

    public string Name { get; set; }

    public string ContentType { get; set; }

    public int Size { get; set; }
}

/// <summary>A file attached to an item; its content comes with <see cref="Load()"/>.</summary>
public sealed class FileAttachment : Attachment
{
    public string FileName { get; set; }

    public byte[] Content { get; private set; }

    /// <summary>Loads the content into <see cref="Content"/>.</summary>
    public void Load()
    {
        throw LoadFailure();
    }

    /// <summary>Loads the content into <paramref name="stream"/>.</summary>
    public void Load(Stream stream)
    {
        ArgumentNullException.ThrowIfNull(stream);
        throw LoadFailure();
    }

    private Exception LoadFailure() => Service != null
        ? Service.Request("GetAttachment")
        : new InvalidOperationException("The attachment was not found through an ExchangeService, so it cannot be loaded.");
}

public sealed class AttachmentCollection : Collection<Attachment>
{
}

/// <summary>An item of a mailbox.</summary>
public abstract class Item
{
    public ItemId Id { get; set; }

    public string Subject { get; set; }

    public MessageBody Body { get; set; }

    public DateTime LastModifiedTime { get; set; }

    public DateTime DateTimeCreated { get; set; }

    public Sensitivity Sensitivity { get; set; }

    public bool HasAttachments => Attachments.Count > 0;

    public AttachmentCollection Attachments { get; } = new();
}

/// <summary>A calendar item.</summary>
public sealed class Appointment : Item
{
    public DateTime Start { get; set; }

    public DateTime End { get; set; }

    public bool IsAllDayEvent { get; set; }

    public string Location { get; set; }

    public string ICalUid { get; set; }

    public int AppointmentSequenceNumber { get; set; }

    public AttendeeCollection RequiredAttendees { get; } = new();

    public AttendeeCollection OptionalAttendees { get; } = new();
}
