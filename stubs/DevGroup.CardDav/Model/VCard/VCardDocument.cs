// Stand-in for DevGroup.CardDav (not served by any registry): a parsed vCard (3.0/4.0, 2.1 read) and its writer.
using System.Globalization;
using System.Text;
using DevGroup.CardDav.Model.VCard.Types;

namespace DevGroup.CardDav.Model.VCard;

/// <summary>
/// One vCard. <see cref="Parse"/> reads every card of a text; <see cref="ToString"/> writes vCard 3.0
/// (or the version set). Properties that have no typed member are kept in <see cref="Properties"/> and
/// written back unchanged.
/// </summary>
public sealed class VCardDocument
{
    private static readonly HashSet<string> TypedNames = new(StringComparer.OrdinalIgnoreCase)
    {
        "BEGIN", "END", "VERSION", "UID", "FN", "N", "NICKNAME", "ORG", "TITLE", "ROLE", "NOTE", "BDAY",
        "EMAIL", "TEL", "ADR", "URL", "REV", "PRODID",
    };

    public string Version { get; set; } = "3.0";
    public string? Uid { get; set; }
    public string? FormattedName { get; set; }
    public string? FamilyName { get; set; }
    public string? GivenName { get; set; }
    public string? AdditionalNames { get; set; }
    public string? NamePrefix { get; set; }
    public string? NameSuffix { get; set; }
    public string? Nickname { get; set; }
    public string? Organization { get; set; }
    public string? Department { get; set; }
    public string? Title { get; set; }
    public string? Role { get; set; }
    public string? Note { get; set; }
    public DateTime? Birthday { get; set; }
    public DateTime? Revision { get; set; }
    public List<VCardEmail> Emails { get; } = new();
    public List<VCardPhone> Phones { get; } = new();
    public List<VCardAddress> Addresses { get; } = new();
    public List<string> Urls { get; } = new();

    /// <summary>Content lines without a typed member above, in their original order.</summary>
    public List<VCardProperty> Properties { get; } = new();

    /// <summary>The first e-mail address, or null.</summary>
    public string? PreferredEmail =>
        (Emails.FirstOrDefault(e => e.Type.HasFlag(VCardEmailType.Preferred)) ?? Emails.FirstOrDefault())?.Address;

    /// <summary>FN, or the name built from N when FN is missing.</summary>
    public string DisplayName
    {
        get
        {
            if (!string.IsNullOrWhiteSpace(FormattedName))
            {
                return FormattedName!;
            }

            return string.Join(" ", new[] { NamePrefix, GivenName, AdditionalNames, FamilyName, NameSuffix }.Where(x => !string.IsNullOrWhiteSpace(x)));
        }
    }

    /// <summary>Parses every BEGIN:VCARD … END:VCARD block of the text.</summary>
    public static List<VCardDocument> Parse(string text)
    {
        ArgumentNullException.ThrowIfNull(text);
        var result = new List<VCardDocument>();
        VCardDocument? current = null;
        foreach (var line in VCardText.Unfold(text))
        {
            if (string.IsNullOrWhiteSpace(line))
            {
                continue;
            }

            var property = ParseLine(line);
            if (property == null)
            {
                continue;
            }

            if (property.Name.Equals("BEGIN", StringComparison.OrdinalIgnoreCase) && property.RawValue.Trim().Equals("VCARD", StringComparison.OrdinalIgnoreCase))
            {
                current = new VCardDocument();
                continue;
            }

            if (property.Name.Equals("END", StringComparison.OrdinalIgnoreCase) && property.RawValue.Trim().Equals("VCARD", StringComparison.OrdinalIgnoreCase))
            {
                if (current != null)
                {
                    result.Add(current);
                }

                current = null;
                continue;
            }

            current?.Apply(property);
        }

        return result;
    }

    /// <summary>Parses the first card of the text; throws <see cref="FormatException"/> when there is none.</summary>
    public static VCardDocument ParseSingle(string text) =>
        Parse(text).FirstOrDefault() ?? throw new FormatException("No BEGIN:VCARD ... END:VCARD block found");

    /// <summary>Splits a content line into group, name, parameters and raw value; null when it has no colon.</summary>
    public static VCardProperty? ParseLine(string line)
    {
        // The name/parameter part ends at the first colon outside a quoted parameter value.
        var inQuotes = false;
        var colon = -1;
        for (var i = 0; i < line.Length; i++)
        {
            if (line[i] == '"')
            {
                inQuotes = !inQuotes;
            }
            else if (line[i] == ':' && !inQuotes)
            {
                colon = i;
                break;
            }
        }

        if (colon <= 0)
        {
            return null;
        }

        var head = line[..colon];
        var property = new VCardProperty { RawValue = line[(colon + 1)..] };
        var segments = SplitParameters(head);
        var name = segments[0];
        var dot = name.IndexOf('.');
        if (dot > 0)
        {
            property.Group = name[..dot];
            name = name[(dot + 1)..];
        }

        property.Name = name.ToUpperInvariant();
        foreach (var segment in segments.Skip(1))
        {
            var eq = segment.IndexOf('=');
            string key;
            IEnumerable<string> values;
            if (eq < 0)
            {
                // vCard 2.1 bare parameters ("TEL;WORK;VOICE:") are TYPE values, except encodings.
                if (segment.Equals("QUOTED-PRINTABLE", StringComparison.OrdinalIgnoreCase) || segment.Equals("BASE64", StringComparison.OrdinalIgnoreCase))
                {
                    key = "ENCODING";
                }
                else
                {
                    key = "TYPE";
                }

                values = new[] { segment };
            }
            else
            {
                key = segment[..eq];
                values = segment[(eq + 1)..].Split(',').Select(v => v.Trim('"'));
            }

            if (!property.Parameters.TryGetValue(key, out var list))
            {
                property.Parameters[key.ToUpperInvariant()] = list = new List<string>();
            }

            list.AddRange(values.Where(v => v.Length > 0));
        }

        if (property.Parameters.TryGetValue("ENCODING", out var encodings) && encodings.Any(e => e.Equals("QUOTED-PRINTABLE", StringComparison.OrdinalIgnoreCase)))
        {
            property.RawValue = DecodeQuotedPrintable(property.RawValue, property.Parameters.TryGetValue("CHARSET", out var cs) ? cs.FirstOrDefault() : null);
            property.Parameters.Remove("ENCODING");
            property.Parameters.Remove("CHARSET");
        }

        return property;
    }

    private static List<string> SplitParameters(string head)
    {
        var result = new List<string>();
        var sb = new StringBuilder();
        var inQuotes = false;
        foreach (var ch in head)
        {
            if (ch == '"')
            {
                inQuotes = !inQuotes;
            }

            if (ch == ';' && !inQuotes)
            {
                result.Add(sb.ToString());
                sb.Clear();
            }
            else
            {
                sb.Append(ch);
            }
        }

        result.Add(sb.ToString());
        return result;
    }

    private static string DecodeQuotedPrintable(string value, string? charset)
    {
        var bytes = new List<byte>(value.Length);
        for (var i = 0; i < value.Length; i++)
        {
            if (value[i] == '=' && i + 2 < value.Length && Uri.IsHexDigit(value[i + 1]) && Uri.IsHexDigit(value[i + 2]))
            {
                bytes.Add(Convert.ToByte(value.Substring(i + 1, 2), 16));
                i += 2;
            }
            else
            {
                bytes.AddRange(Encoding.UTF8.GetBytes(value[i].ToString()));
            }
        }

        Encoding encoding;
        try
        {
            encoding = string.IsNullOrEmpty(charset) ? Encoding.UTF8 : Encoding.GetEncoding(charset);
        }
        catch (ArgumentException)
        {
            encoding = Encoding.UTF8;
        }

        return encoding.GetString(bytes.ToArray());
    }

    private void Apply(VCardProperty property)
    {
        switch (property.Name)
        {
            case "VERSION":
                Version = property.Text.Trim();
                break;
            case "UID":
                Uid = property.Text.Trim();
                break;
            case "FN":
                FormattedName = property.Text;
                break;
            case "N":
                var n = property.Components;
                FamilyName = NullIfEmpty(n.ElementAtOrDefault(0));
                GivenName = NullIfEmpty(n.ElementAtOrDefault(1));
                AdditionalNames = NullIfEmpty(n.ElementAtOrDefault(2));
                NamePrefix = NullIfEmpty(n.ElementAtOrDefault(3));
                NameSuffix = NullIfEmpty(n.ElementAtOrDefault(4));
                break;
            case "NICKNAME":
                Nickname = property.Text;
                break;
            case "ORG":
                var org = property.Components;
                Organization = NullIfEmpty(org.ElementAtOrDefault(0));
                Department = NullIfEmpty(string.Join(";", org.Skip(1).Where(x => x.Length > 0)));
                break;
            case "TITLE":
                Title = property.Text;
                break;
            case "ROLE":
                Role = property.Text;
                break;
            case "NOTE":
                Note = property.Text;
                break;
            case "BDAY":
                Birthday = ParseDate(property.Text);
                break;
            case "REV":
                Revision = ParseDate(property.Text);
                break;
            case "EMAIL":
                Emails.Add(new VCardEmail { Address = property.Text.Trim(), Type = ParseEmailType(property) });
                break;
            case "TEL":
                var number = property.Text.Trim();
                if (number.StartsWith("tel:", StringComparison.OrdinalIgnoreCase))
                {
                    number = number[4..];
                }

                Phones.Add(new VCardPhone { Number = number, Type = ParsePhoneType(property) });
                break;
            case "ADR":
                var adr = property.Components;
                var address = new VCardAddress
                {
                    PostOfficeBox = adr.ElementAtOrDefault(0) ?? string.Empty,
                    Extended = adr.ElementAtOrDefault(1) ?? string.Empty,
                    Street = adr.ElementAtOrDefault(2) ?? string.Empty,
                    Locality = adr.ElementAtOrDefault(3) ?? string.Empty,
                    Region = adr.ElementAtOrDefault(4) ?? string.Empty,
                    PostalCode = adr.ElementAtOrDefault(5) ?? string.Empty,
                    Country = adr.ElementAtOrDefault(6) ?? string.Empty,
                };
                address.Types.AddRange(property.Types);
                Addresses.Add(address);
                break;
            case "URL":
                Urls.Add(property.Text.Trim());
                break;
            case "PRODID":
                break;
            default:
                Properties.Add(property);
                break;
        }
    }

    private static string? NullIfEmpty(string? value) => string.IsNullOrWhiteSpace(value) ? null : value;

    private static DateTime? ParseDate(string value)
    {
        var text = value.Trim();
        string[] formats =
        {
            "yyyyMMdd", "yyyy-MM-dd", "--MMdd", "yyyyMMdd'T'HHmmss'Z'", "yyyyMMdd'T'HHmmss", "yyyy-MM-dd'T'HH:mm:ss'Z'",
            "yyyy-MM-dd'T'HH:mm:ssK", "yyyy-MM-dd'T'HH:mm:ss", "yyyyMMdd'T'HHmmssK",
        };
        if (DateTime.TryParseExact(text, formats, CultureInfo.InvariantCulture, DateTimeStyles.AdjustToUniversal | DateTimeStyles.AssumeUniversal, out var date))
        {
            return date;
        }

        return DateTime.TryParse(text, CultureInfo.InvariantCulture, DateTimeStyles.AdjustToUniversal | DateTimeStyles.AssumeUniversal, out date) ? date : null;
    }

    private static VCardEmailType ParseEmailType(VCardProperty property)
    {
        var type = VCardEmailType.None;
        foreach (var t in property.Types)
        {
            type |= t.ToUpperInvariant() switch
            {
                "WORK" => VCardEmailType.Work,
                "HOME" => VCardEmailType.Home,
                "INTERNET" => VCardEmailType.Internet,
                "PREF" => VCardEmailType.Preferred,
                _ => VCardEmailType.None,
            };
        }

        if (property.Parameters.ContainsKey("PREF"))
        {
            type |= VCardEmailType.Preferred;
        }

        return type;
    }

    private static VCardPhoneType ParsePhoneType(VCardProperty property)
    {
        var type = VCardPhoneType.None;
        foreach (var t in property.Types)
        {
            type |= t.ToUpperInvariant() switch
            {
                "WORK" => VCardPhoneType.Work,
                "HOME" => VCardPhoneType.Home,
                "CELL" => VCardPhoneType.Cell,
                "VOICE" => VCardPhoneType.Voice,
                "FAX" => VCardPhoneType.Fax,
                "PAGER" => VCardPhoneType.Pager,
                "PREF" => VCardPhoneType.Preferred,
                _ => VCardPhoneType.None,
            };
        }

        if (property.Parameters.ContainsKey("PREF"))
        {
            type |= VCardPhoneType.Preferred;
        }

        return type;
    }

    /// <summary>Writes the card as BEGIN:VCARD … END:VCARD with CRLF line ends and folding.</summary>
    public override string ToString()
    {
        var sb = new StringBuilder();
        void Line(string line) => VCardText.AppendFolded(sb, line);

        Line("BEGIN:VCARD");
        Line("VERSION:" + (string.IsNullOrWhiteSpace(Version) || Version == "2.1" ? "3.0" : Version));
        if (!string.IsNullOrEmpty(Uid))
        {
            Line("UID:" + VCardText.Escape(Uid));
        }

        Line("FN:" + VCardText.Escape(DisplayName));
        Line("N:" + string.Join(";", new[] { FamilyName, GivenName, AdditionalNames, NamePrefix, NameSuffix }.Select(VCardText.Escape)));
        if (!string.IsNullOrEmpty(Nickname))
        {
            Line("NICKNAME:" + VCardText.Escape(Nickname));
        }

        if (!string.IsNullOrEmpty(Organization) || !string.IsNullOrEmpty(Department))
        {
            Line("ORG:" + VCardText.Escape(Organization) + (string.IsNullOrEmpty(Department) ? string.Empty : ";" + VCardText.Escape(Department)));
        }

        if (!string.IsNullOrEmpty(Title))
        {
            Line("TITLE:" + VCardText.Escape(Title));
        }

        if (!string.IsNullOrEmpty(Role))
        {
            Line("ROLE:" + VCardText.Escape(Role));
        }

        foreach (var email in Emails)
        {
            Line("EMAIL" + TypeParameter(EmailTypeNames(email.Type)) + ":" + VCardText.Escape(email.Address));
        }

        foreach (var phone in Phones)
        {
            Line("TEL" + TypeParameter(PhoneTypeNames(phone.Type)) + ":" + VCardText.Escape(phone.Number));
        }

        foreach (var address in Addresses)
        {
            Line("ADR" + TypeParameter(address.Types) + ":" + string.Join(";",
                new[] { address.PostOfficeBox, address.Extended, address.Street, address.Locality, address.Region, address.PostalCode, address.Country }.Select(VCardText.Escape)));
        }

        foreach (var url in Urls)
        {
            Line("URL:" + url);
        }

        if (Birthday.HasValue)
        {
            Line("BDAY:" + Birthday.Value.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture));
        }

        if (!string.IsNullOrEmpty(Note))
        {
            Line("NOTE:" + VCardText.Escape(Note));
        }

        foreach (var property in Properties)
        {
            var head = new StringBuilder();
            if (!string.IsNullOrEmpty(property.Group))
            {
                head.Append(property.Group).Append('.');
            }

            head.Append(property.Name);
            foreach (var parameter in property.Parameters)
            {
                head.Append(';').Append(parameter.Key).Append('=').Append(string.Join(",", parameter.Value.Select(QuoteParameter)));
            }

            Line(head + ":" + property.RawValue);
        }

        if (Revision.HasValue)
        {
            Line("REV:" + Revision.Value.ToUniversalTime().ToString("yyyyMMdd'T'HHmmss'Z'", CultureInfo.InvariantCulture));
        }

        Line("END:VCARD");
        return sb.ToString();
    }

    private static string QuoteParameter(string value) =>
        value.IndexOfAny(new[] { ':', ';', ',' }) >= 0 ? "\"" + value + "\"" : value;

    private static string TypeParameter(IEnumerable<string> types)
    {
        var list = types.Where(t => !string.IsNullOrEmpty(t)).ToList();
        return list.Count == 0 ? string.Empty : ";TYPE=" + string.Join(",", list);
    }

    private static IEnumerable<string> EmailTypeNames(VCardEmailType type)
    {
        if (type.HasFlag(VCardEmailType.Internet)) yield return "INTERNET";
        if (type.HasFlag(VCardEmailType.Work)) yield return "WORK";
        if (type.HasFlag(VCardEmailType.Home)) yield return "HOME";
        if (type.HasFlag(VCardEmailType.Preferred)) yield return "PREF";
    }

    private static IEnumerable<string> PhoneTypeNames(VCardPhoneType type)
    {
        if (type.HasFlag(VCardPhoneType.Work)) yield return "WORK";
        if (type.HasFlag(VCardPhoneType.Home)) yield return "HOME";
        if (type.HasFlag(VCardPhoneType.Cell)) yield return "CELL";
        if (type.HasFlag(VCardPhoneType.Voice)) yield return "VOICE";
        if (type.HasFlag(VCardPhoneType.Fax)) yield return "FAX";
        if (type.HasFlag(VCardPhoneType.Pager)) yield return "PAGER";
        if (type.HasFlag(VCardPhoneType.Preferred)) yield return "PREF";
    }
}
