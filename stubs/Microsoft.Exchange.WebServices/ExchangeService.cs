// Stand-in for the outside library Microsoft.Exchange.WebServices (EWS Managed API), which no package registry
// serves, for an Exchange server, which can't be had here: the service and its credentials. Each call to the server
// opens an HTTP request to Url; no Exchange Web Services protocol is spoken, so each call ends in the library's
// ServiceRequestException, as the real client's does when no Exchange server answers at Url.

using System;
using System.Collections.Generic;
using System.Net;
using System.Net.Http;
using System.Text;

namespace Microsoft.Exchange.WebServices.Data;

/// <summary>The Exchange versions the service may target.</summary>
public enum ExchangeVersion
{
    Exchange2010_SP2
}

/// <summary>Credentials used to authenticate with Exchange.</summary>
public abstract class ExchangeCredentials
{
    internal abstract ICredentials ToCredentials();
}

/// <summary>User name, password and (optionally) domain.</summary>
public sealed class WebCredentials : ExchangeCredentials
{
    private readonly NetworkCredential _credential;

    public WebCredentials(string username, string password)
    {
        _credential = new NetworkCredential(username, password);
    }

    public WebCredentials(string username, string password, string domain)
    {
        _credential = new NetworkCredential(username, password, domain);
    }

    internal override ICredentials ToCredentials() => _credential;
}

/// <summary>A binding to an Exchange server's web services at <see cref="Url"/>.</summary>
public sealed class ExchangeService
{
    public ExchangeService(ExchangeVersion requestedServerVersion, TimeZoneInfo timeZone)
    {
        RequestedServerVersion = requestedServerVersion;
        TimeZone = timeZone ?? TimeZoneInfo.Local;
    }

    public ExchangeVersion RequestedServerVersion { get; }

    public TimeZoneInfo TimeZone { get; }

    /// <summary>The EWS end point, e.g. https://mail.example.com/EWS/Exchange.asmx.</summary>
    public Uri Url { get; set; }

    public bool UseDefaultCredentials { get; set; }

    public ExchangeCredentials Credentials { get; set; }

    /// <summary>Request timeout in milliseconds.</summary>
    public int Timeout { get; set; } = 100000;

    /// <summary>Finds the appointments of a calendar folder in the view's time window.</summary>
    public FindItemsResults<Appointment> FindAppointments(FolderId parentFolderId, CalendarView calendarView)
    {
        ArgumentNullException.ThrowIfNull(parentFolderId);
        ArgumentNullException.ThrowIfNull(calendarView);
        throw Request("FindItem");
    }

    /// <summary>Loads the given properties of the items from the server.</summary>
    public void LoadPropertiesForItems(IEnumerable<Item> items, PropertySet propertySet)
    {
        ArgumentNullException.ThrowIfNull(items);
        ArgumentNullException.ThrowIfNull(propertySet);
        throw Request("GetItem");
    }

    /// <summary>
    /// Sends the request for <paramref name="operation"/> to <see cref="Url"/> and returns the exception the call
    /// ends in: the connection failure when nothing answers, else the answer this stand-in cannot read.
    /// </summary>
    internal ServiceRequestException Request(string operation)
    {
        if (Url == null)
            return new ServiceRequestException("The request failed. The Url property on the ExchangeService object must be set.");

        using var handler = new HttpClientHandler
        {
            UseDefaultCredentials = UseDefaultCredentials,
            Credentials = UseDefaultCredentials ? null : Credentials?.ToCredentials()
        };
        using var client = new HttpClient(handler) { Timeout = TimeSpan.FromMilliseconds(Math.Max(1, Timeout)) };
        using var request = new HttpRequestMessage(HttpMethod.Post, Url)
        {
            Content = new StringContent(string.Empty, Encoding.UTF8, "text/xml")
        };
        request.Headers.Add("SOAPAction", "\"http://schemas.microsoft.com/exchange/services/2006/messages/" + operation + "\"");

        try
        {
            using var response = client.Send(request);
            return new ServiceRequestException(
                $"The request failed. The server at {Url} answered {(int)response.StatusCode} ({response.ReasonPhrase}) to {operation}, " +
                "and this stand-in of the EWS client reads no Exchange Web Services response.");
        }
        catch (Exception ex) when (ex is HttpRequestException or TaskCanceledException or InvalidOperationException)
        {
            return new ServiceRequestException("The request failed. " + ex.Message, ex);
        }
    }
}
