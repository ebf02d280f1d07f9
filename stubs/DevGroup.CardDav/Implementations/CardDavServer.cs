// Stand-in for DevGroup.CardDav (not served by any registry): the CardDAV protocol handler (RFC 6352, RFC 4918);
// all data goes through the application's IAddressBookProvider (and IAddressBookCardWriter when registered).
using System.Net;
using System.Security.Cryptography;
using System.Text;
using System.Xml;
using System.Xml.Linq;
using DevGroup.CardDav.Entities;
using DevGroup.CardDav.Helpers;
using DevGroup.CardDav.Implementations.Communication;
using DevGroup.CardDav.Model;
using DevGroup.CardDav.Model.Filter;
using DevGroup.CardDav.Model.VCard;
using DevGroup.CardDav.Models;
using Microsoft.AspNetCore.Http;
using Microsoft.Extensions.Logging;

namespace DevGroup.CardDav.Implementations;

/// <summary>
/// Answers PROPFIND, REPORT (addressbook-multiget, addressbook-query), GET, PUT and DELETE for one principal.
/// </summary>
public sealed class CardDavServer
{
    private const int PageSize = 500;
    private const int MaxPages = 200;
    private static readonly XNamespace D = CardDavNamespaces.Dav;
    private static readonly XNamespace C = CardDavNamespaces.CardDav;
    private static readonly XNamespace CS = CardDavNamespaces.CalendarServer;

    private readonly IAddressBookProvider _provider;
    private readonly IAddressBookCardWriter? _writer;
    private readonly ILogger _logger;

    public CardDavServer(IAddressBookProvider provider, IAddressBookCardWriter? writer, ILogger logger)
    {
        _provider = provider ?? throw new ArgumentNullException(nameof(provider));
        _writer = writer;
        _logger = logger;
    }

    /// <summary>Which kind of collection a PROPFIND addresses.</summary>
    public enum Collection
    {
        Root,
        Principal,
        Home,
    }

    public CardDavResult Options() => new()
    {
        Headers =
        {
            ["Allow"] = "OPTIONS, GET, HEAD, PUT, DELETE, PROPFIND, REPORT",
        },
    };

    /// <summary>PROPFIND on the root, the principal or the address book home (Depth 1 lists the books).</summary>
    public CardDavResult PropFind(Collection collection, HttpRequest request, ICardDavPrincipal principal)
    {
        if (!TryReadPropFind(request, out var requested, out var error))
        {
            return error!;
        }

        var paths = new CardDavPaths(request);
        var multiStatus = new CardDavMultiStatus();
        var href = collection switch
        {
            Collection.Principal => paths.Principal,
            Collection.Home => paths.Home,
            _ => string.IsNullOrEmpty(request.Path.Value) ? paths.Root : request.PathBase + request.Path.Value,
        };

        AddResponse(multiStatus, href, name => CollectionProperty(name, collection, paths), DefaultCollectionProperties(collection), requested);
        if (collection == Collection.Home && Depth(request) > 0)
        {
            foreach (var book in _provider.GetAddressBooks(principal) ?? new List<IAddressBook>())
            {
                var cards = ListCards(book);
                AddResponse(multiStatus, paths.Book(book), name => BookProperty(name, book, cards, paths), DefaultBookProperties, requested);
            }
        }

        return multiStatus.ToResult();
    }

    /// <summary>PROPFIND on one address book (Depth 1 lists its cards).</summary>
    public CardDavResult PropFindBook(string bookKey, HttpRequest request, ICardDavPrincipal principal)
    {
        if (!TryReadPropFind(request, out var requested, out var error))
        {
            return error!;
        }

        var book = FindBook(bookKey, principal);
        if (book == null)
        {
            return CardDavResult.FromStatus(HttpStatusCode.NotFound);
        }

        var paths = new CardDavPaths(request);
        var cards = ListCards(book);
        var multiStatus = new CardDavMultiStatus();
        AddResponse(multiStatus, paths.Book(book), name => BookProperty(name, book, cards, paths), DefaultBookProperties, requested);
        if (Depth(request) > 0)
        {
            foreach (var card in cards)
            {
                AddResponse(multiStatus, paths.Card(book, card.Uid), name => CardProperty(name, card, null), DefaultCardProperties, requested);
            }
        }

        return multiStatus.ToResult();
    }

    /// <summary>PROPFIND on one card.</summary>
    public CardDavResult PropFindCard(string bookKey, string resourceName, HttpRequest request, ICardDavPrincipal principal)
    {
        if (!TryReadPropFind(request, out var requested, out var error))
        {
            return error!;
        }

        var book = FindBook(bookKey, principal);
        var card = book == null ? null : FindCard(book, CardDavPaths.ToUid(resourceName));
        if (card == null)
        {
            return CardDavResult.FromStatus(HttpStatusCode.NotFound);
        }

        var multiStatus = new CardDavMultiStatus();
        AddResponse(multiStatus, new CardDavPaths(request).Card(book!, card.Uid), name => CardProperty(name, card, null), DefaultCardProperties, requested);
        return multiStatus.ToResult();
    }

    public CardDavResult Report(string bookKey, HttpRequest request, ICardDavPrincipal principal)
    {
        XElement? root;
        try
        {
            root = ReadXml(request)?.Root;
        }
        catch (XmlException ex)
        {
            return new CardDavResult { Status = HttpStatusCode.BadRequest, Content = "Malformed XML body: " + ex.Message };
        }

        if (root == null)
        {
            return new CardDavResult { Status = HttpStatusCode.BadRequest, Content = "REPORT needs a body" };
        }

        var book = FindBook(bookKey, principal);
        if (book == null)
        {
            return CardDavResult.FromStatus(HttpStatusCode.NotFound);
        }

        var requested = root.Element(D + "prop")?.Elements().Select(x => x.Name).Distinct().ToList();
        var paths = new CardDavPaths(request);
        var cards = ListCards(book);
        var multiStatus = new CardDavMultiStatus();

        if (root.Name == C + "addressbook-multiget")
        {
            foreach (var href in root.Elements(D + "href").Select(x => x.Value.Trim()).Where(x => x.Length > 0).Distinct())
            {
                var card = CardDavPaths.TryParseCardHref(href, out var key, out var uid) && key == CardDavPaths.BookKey(book)
                    ? cards.FirstOrDefault(x => x.Uid == uid)
                    : null;
                if (card == null)
                {
                    multiStatus.AddStatus(href, HttpStatusCode.NotFound);
                    continue;
                }

                var data = CardData(card);
                AddResponse(multiStatus, href, name => CardProperty(name, card, data), DefaultCardProperties, requested);
            }

            return multiStatus.ToResult();
        }

        if (root.Name == C + "addressbook-query")
        {
            var filter = AddressBookQueryFilter.Parse(root.Element(C + "filter"));
            var limitText = root.Element(C + "limit")?.Element(C + "nresults")?.Value;
            var limit = int.TryParse(limitText, out var parsedLimit) && parsedLimit > 0 ? parsedLimit : int.MaxValue;
            var count = 0;
            foreach (var card in cards)
            {
                var data = CardData(card);
                VCardDocument? document;
                try
                {
                    document = VCardDocument.Parse(data).FirstOrDefault();
                }
                catch (FormatException)
                {
                    document = null;
                }

                if (document == null || !filter.Matches(document))
                {
                    continue;
                }

                if (count++ >= limit)
                {
                    return CardDavResult.Error(HttpStatusCode.InsufficientStorage, D + "number-of-matches-within-limits");
                }

                AddResponse(multiStatus, paths.Card(book, card.Uid), name => CardProperty(name, card, data), DefaultCardProperties, requested);
            }

            return multiStatus.ToResult();
        }

        return CardDavResult.Error(HttpStatusCode.Forbidden, D + "supported-report", "Report " + root.Name + " is not supported");
    }

    public CardDavResult Get(string bookKey, string resourceName, ICardDavPrincipal principal)
    {
        var book = FindBook(bookKey, principal);
        var card = book == null ? null : FindCard(book, CardDavPaths.ToUid(resourceName));
        if (card == null)
        {
            return CardDavResult.FromStatus(HttpStatusCode.NotFound);
        }

        var result = new CardDavResult { Content = CardData(card), ContentType = "text/vcard; charset=utf-8" };
        result.Headers["ETag"] = Quote(card.ETag);
        return result;
    }

    public CardDavResult Put(string bookKey, string resourceName, HttpRequest request, ICardDavPrincipal principal)
    {
        var book = FindBook(bookKey, principal);
        if (book == null)
        {
            return CardDavResult.FromStatus(HttpStatusCode.NotFound);
        }

        if (_writer == null)
        {
            return CardDavResult.Error(HttpStatusCode.Forbidden, D + "need-privileges", "Address books are read-only");
        }

        VCardDocument document;
        try
        {
            document = VCardDocument.ParseSingle(ReadBody(request));
        }
        catch (FormatException ex)
        {
            return CardDavResult.Error(HttpStatusCode.BadRequest, C + "valid-address-data", ex.Message);
        }

        var uid = CardDavPaths.ToUid(resourceName);
        var existing = FindCard(book, uid);
        if (existing != null && request.Headers["If-None-Match"].ToString().Trim() == "*")
        {
            return CardDavResult.FromStatus(HttpStatusCode.PreconditionFailed);
        }

        var ifMatch = request.Headers["If-Match"].ToString().Trim();
        if (ifMatch.Length > 0 && ifMatch != "*" && (existing == null || ifMatch != Quote(existing.ETag)))
        {
            return CardDavResult.FromStatus(HttpStatusCode.PreconditionFailed);
        }

        var savedUid = _writer.SaveCard(book, uid, document, principal);
        _logger?.LogInformation("CardDAV PUT {Book}/{Uid} stored as {SavedUid}", CardDavPaths.BookKey(book), uid, savedUid);
        var result = CardDavResult.FromStatus(existing != null ? HttpStatusCode.NoContent : HttpStatusCode.Created);
        result.Headers["Location"] = new CardDavPaths(request).Card(book, string.IsNullOrEmpty(savedUid) ? uid : savedUid);
        var saved = FindCard(book, string.IsNullOrEmpty(savedUid) ? uid : savedUid);
        if (saved != null && (string.IsNullOrEmpty(savedUid) || savedUid == uid))
        {
            result.Headers["ETag"] = Quote(saved.ETag);
        }

        return result;
    }

    public CardDavResult Delete(string bookKey, string resourceName, ICardDavPrincipal principal)
    {
        var book = FindBook(bookKey, principal);
        var uid = CardDavPaths.ToUid(resourceName);
        if (book == null || FindCard(book, uid) == null)
        {
            return CardDavResult.FromStatus(HttpStatusCode.NotFound);
        }

        if (_writer == null)
        {
            return CardDavResult.Error(HttpStatusCode.Forbidden, D + "need-privileges", "Address books are read-only");
        }

        return CardDavResult.FromStatus(_writer.DeleteCard(book, uid, principal) ? HttpStatusCode.NoContent : HttpStatusCode.NotFound);
    }

    private IAddressBook? FindBook(string bookKey, ICardDavPrincipal principal)
    {
        var key = Uri.UnescapeDataString(bookKey ?? string.Empty).Trim('/');
        return (_provider.GetAddressBooks(principal) ?? new List<IAddressBook>())
            .FirstOrDefault(b => string.Equals(CardDavPaths.BookKey(b), key, StringComparison.OrdinalIgnoreCase));
    }

    private ICard? FindCard(IAddressBook book, string uid) => ListCards(book).FirstOrDefault(c => c.Uid == uid);

    /// <summary>All cards of a book, page by page, until a page brings nothing new.</summary>
    private List<ICard> ListCards(IAddressBook book)
    {
        var result = new List<ICard>();
        var seen = new HashSet<string>(StringComparer.Ordinal);
        for (var page = 0; page < MaxPages; page++)
        {
            var response = _provider.GetCards(new AddressBookCardRequest { AddressBook = book, Offset = page * PageSize, Count = PageSize });
            var added = 0;
            foreach (var card in response?.Items ?? new List<ICard>())
            {
                if (card != null && !string.IsNullOrEmpty(card.Uid) && seen.Add(card.Uid))
                {
                    result.Add(card);
                    added++;
                }
            }

            if (added == 0)
            {
                break;
            }
        }

        return result;
    }

    /// <summary>The card as vCard text with CRLF line ends and a UID (the resource uid when the text has none).</summary>
    private string CardData(ICard card)
    {
        var text = _provider.GetCardData(card) ?? string.Empty;
        var lines = text.Replace("\r\n", "\n").Replace('\r', '\n').Split('\n').Where(l => l.Length > 0).ToList();
        if (!lines.Any(l => l.StartsWith("UID:", StringComparison.OrdinalIgnoreCase) || l.StartsWith("UID;", StringComparison.OrdinalIgnoreCase)))
        {
            var end = lines.FindLastIndex(l => l.Equals("END:VCARD", StringComparison.OrdinalIgnoreCase));
            if (end >= 0)
            {
                lines.Insert(end, "UID:" + VCardText.Escape(card.Uid));
            }
        }

        return string.Join("\r\n", lines) + "\r\n";
    }

    private static string Quote(string etag) => "\"" + (etag ?? string.Empty).Trim('"') + "\"";

    private static string CollectionTag(List<ICard> cards)
    {
        var sb = new StringBuilder();
        foreach (var card in cards.OrderBy(c => c.Uid, StringComparer.Ordinal))
        {
            sb.Append(card.Uid).Append(':').Append(card.ETag).Append('\n');
        }

        return "\"" + Convert.ToHexString(SHA1.HashData(Encoding.UTF8.GetBytes(sb.ToString()))) + "\"";
    }

    private static readonly XName[] DefaultBookProperties =
    {
        D + "resourcetype", D + "displayname", CS + "getctag", C + "supported-address-data", D + "current-user-privilege-set",
    };

    private static readonly XName[] DefaultCardProperties = { D + "getetag", D + "getcontenttype", D + "resourcetype" };

    private static XName[] DefaultCollectionProperties(Collection collection) => new[]
    {
        D + "resourcetype", D + "displayname", D + "current-user-principal", C + "addressbook-home-set",
    };

    private XElement? CollectionProperty(XName name, Collection collection, CardDavPaths paths)
    {
        if (name == D + "resourcetype")
        {
            return collection == Collection.Principal
                ? new XElement(name, new XElement(D + "collection"), new XElement(D + "principal"))
                : new XElement(name, new XElement(D + "collection"));
        }

        if (name == D + "displayname")
        {
            return new XElement(name, collection == Collection.Home ? "Address books" : "CardDAV");
        }

        if (name == D + "current-user-principal" || name == D + "principal-URL" || name == D + "owner")
        {
            return new XElement(name, new XElement(D + "href", paths.Principal));
        }

        if (name == C + "addressbook-home-set")
        {
            return new XElement(name, new XElement(D + "href", paths.Home));
        }

        if (name == D + "current-user-privilege-set")
        {
            return PrivilegeSet(false);
        }

        return null;
    }

    private XElement? BookProperty(XName name, IAddressBook book, List<ICard> cards, CardDavPaths paths)
    {
        if (name == D + "resourcetype")
        {
            return new XElement(name, new XElement(D + "collection"), new XElement(C + "addressbook"));
        }

        if (name == D + "displayname")
        {
            return new XElement(name, book.Name ?? CardDavPaths.BookKey(book));
        }

        if (name == CS + "getctag")
        {
            return new XElement(name, CollectionTag(cards));
        }

        if (name == C + "supported-address-data")
        {
            return new XElement(name, new XElement(C + "address-data-type", new XAttribute("content-type", "text/vcard"), new XAttribute("version", "3.0")));
        }

        if (name == D + "supported-report-set")
        {
            return new XElement(name,
                new[] { C + "addressbook-multiget", C + "addressbook-query" }
                    .Select(r => new XElement(D + "supported-report", new XElement(D + "report", new XElement(r)))));
        }

        if (name == D + "current-user-privilege-set")
        {
            return PrivilegeSet(_writer != null);
        }

        if (name == CardDavNamespaces.AppleIcal + "calendar-color")
        {
            return string.IsNullOrEmpty(book.Color) ? null : new XElement(name, book.Color);
        }

        if (name == D + "current-user-principal" || name == D + "owner")
        {
            return new XElement(name, new XElement(D + "href", paths.Principal));
        }

        return null;
    }

    private XElement? CardProperty(XName name, ICard card, string? data)
    {
        if (name == D + "getetag")
        {
            return new XElement(name, Quote(card.ETag));
        }

        if (name == D + "getcontenttype")
        {
            return new XElement(name, "text/vcard; charset=utf-8");
        }

        if (name == D + "resourcetype")
        {
            return new XElement(name);
        }

        if (name == C + "address-data")
        {
            return new XElement(name, data ?? CardData(card));
        }

        return null;
    }

    private static XElement PrivilegeSet(bool write)
    {
        var set = new XElement(D + "current-user-privilege-set", new XElement(D + "privilege", new XElement(D + "read")));
        if (write)
        {
            set.Add(new XElement(D + "privilege", new XElement(D + "write")),
                new XElement(D + "privilege", new XElement(D + "write-content")),
                new XElement(D + "privilege", new XElement(D + "bind")),
                new XElement(D + "privilege", new XElement(D + "unbind")));
        }

        return set;
    }

    private static void AddResponse(CardDavMultiStatus multiStatus, string href, Func<XName, XElement?> resolve, IEnumerable<XName> defaults, List<XName>? requested)
    {
        if (requested == null)
        {
            multiStatus.AddResponse(href, defaults.Select(resolve).Where(x => x != null)!, Enumerable.Empty<XName>());
            return;
        }

        var found = new List<XElement>();
        var missing = new List<XName>();
        foreach (var name in requested)
        {
            var value = resolve(name);
            if (value != null)
            {
                found.Add(value);
            }
            else
            {
                missing.Add(name);
            }
        }

        multiStatus.AddResponse(href, found, missing);
    }

    private static int Depth(HttpRequest request) => request.Headers["Depth"].ToString().Trim() == "0" ? 0 : 1;

    private static bool TryReadPropFind(HttpRequest request, out List<XName>? requested, out CardDavResult? error)
    {
        requested = null;
        error = null;
        try
        {
            var root = ReadXml(request)?.Root;
            if (root == null || root.Element(D + "allprop") != null || root.Element(D + "propname") != null)
            {
                return true;
            }

            requested = root.Element(D + "prop")?.Elements().Select(x => x.Name).Distinct().ToList();
            return true;
        }
        catch (XmlException ex)
        {
            error = new CardDavResult { Status = HttpStatusCode.BadRequest, Content = "Malformed XML body: " + ex.Message };
            return false;
        }
    }

    private static XDocument? ReadXml(HttpRequest request)
    {
        var body = ReadBody(request);
        return string.IsNullOrWhiteSpace(body) ? null : XDocument.Parse(body);
    }

    private static string ReadBody(HttpRequest request)
    {
        if (request?.Body == null)
        {
            return string.Empty;
        }

        using var reader = new StreamReader(request.Body, Encoding.UTF8, true, 4096, leaveOpen: true);
        return reader.ReadToEndAsync().GetAwaiter().GetResult();
    }
}
