// Stand-in for the outside library Microsoft.Exchange.WebServices (EWS Managed API), which no package registry
// serves: folders, mailboxes and the calendar view of a search, and its results.

using System;
using System.Collections.ObjectModel;

namespace Microsoft.Exchange.WebServices.Data;

/// <summary>Folders every mailbox has.</summary>
public enum WellKnownFolderName
{
    Calendar
}

/// <summary>A mailbox, given by its SMTP address.</summary>
public sealed class Mailbox
{
    public Mailbox(string address)
    {
        Address = address;
    }

    public string Address { get; }

    public static implicit operator Mailbox(string smtpAddress) => new(smtpAddress);
}

/// <summary>A well-known folder of a mailbox.</summary>
public sealed class FolderId
{
    public FolderId(WellKnownFolderName folderName, Mailbox mailbox)
    {
        FolderName = folderName;
        Mailbox = mailbox;
    }

    public WellKnownFolderName FolderName { get; }

    public Mailbox Mailbox { get; }
}

/// <summary>The appointments (occurrences expanded) that fall between two dates.</summary>
public sealed class CalendarView
{
    public CalendarView(DateTime startDate, DateTime endDate)
    {
        StartDate = startDate;
        EndDate = endDate;
    }

    public DateTime StartDate { get; set; }

    public DateTime EndDate { get; set; }

    public PropertySet PropertySet { get; set; }

    public int? MaxItemsReturned { get; set; }
}

/// <summary>The items a search found.</summary>
public sealed class FindItemsResults<TItem> where TItem : Item
{
    public Collection<TItem> Items { get; } = new();

    public int TotalCount { get; set; }

    public bool MoreAvailable { get; set; }
}
