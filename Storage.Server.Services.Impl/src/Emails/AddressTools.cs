/*
 * Turns raw recipient strings into MimeKit addresses and reduces sender strings to bare mailbox
 * addresses. IsOutgoingForMailbox runs both of its arguments through NormalizeFromAddress and then
 * compares them.
 */
using System.Collections.Generic;
using System.Linq;
using Storage.Server.Contracts.Entities.Email;
using Storage.Server.Contracts.Helpers;
using MimeKit;

namespace Storage.Server.Services.Impl.Emails;

public static class AddressTools
{
    /// <summary>
    /// Parse list of strings into internet address list
    /// </summary>
    public static ICollection<InternetAddress> ParseAddress(ICollection<string> messageTo)
    {
        var addList = new List<InternetAddress>();
        if (messageTo.FastAny())
            foreach (var toList in messageTo
                         .Where(s => !string.IsNullOrEmpty(s))
                         .Select(x => x.Split(',', ';'))
                         .ToList())
                foreach (var to in toList)
                    if (InternetAddress.TryParse(to, out var address))
                        addList.Add(address);

        return addList;
    }

    /// <summary>
    /// Mail agents often store From as <c>"Display Name" &lt;addr@host&gt;</c>.
    /// Returns the bare mailbox address; normalize before compare or display.
    /// </summary>
    public static string NormalizeFromAddress(string from)
    {
        if (string.IsNullOrWhiteSpace(from))
            return null;

        var t = from.Trim();
        if (t.Contains('<') && t.IndexOf('>') > t.IndexOf('<'))
        {
            var b = EmailMessageAddress.Parse(t);
            if (!string.IsNullOrWhiteSpace(b?.Address))
                return b.Address.Trim();
        }

        // Also the fallback when the bracketed form yields no address.
        return t;
    }

    public static bool IsOutgoingForMailbox(string from, string mailboxEmail)
    {
        var f = NormalizeFromAddress(from);
        var m = NormalizeFromAddress(mailboxEmail);
        // A blank sender or mailbox never counts as a match.
        if (string.IsNullOrWhiteSpace(f) || string.IsNullOrWhiteSpace(m))
            return false;

        return string.Equals(f, m, System.StringComparison.OrdinalIgnoreCase);
    }
}
