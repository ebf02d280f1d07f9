// Stand-in for DevGroup.CardDav (not served by any registry): typed vCard values (e-mail, phone, address).
namespace DevGroup.CardDav.Model.VCard.Types;

/// <summary>TYPE parameter values of a TEL property.</summary>
[Flags]
public enum VCardPhoneType
{
    None = 0,
    Work = 1,
    Home = 2,
    Cell = 4,
    Voice = 8,
    Fax = 16,
    Pager = 32,
    Preferred = 64,
}

/// <summary>TYPE parameter values of an EMAIL property.</summary>
[Flags]
public enum VCardEmailType
{
    None = 0,
    Work = 1,
    Home = 2,
    Internet = 4,
    Preferred = 8,
}

/// <summary>One EMAIL property.</summary>
public sealed class VCardEmail
{
    public string Address { get; set; } = string.Empty;

    public VCardEmailType Type { get; set; }
}

/// <summary>One TEL property.</summary>
public sealed class VCardPhone
{
    public string Number { get; set; } = string.Empty;

    public VCardPhoneType Type { get; set; }
}

/// <summary>One ADR property (post office box; extended; street; locality; region; postal code; country).</summary>
public sealed class VCardAddress
{
    public string PostOfficeBox { get; set; } = string.Empty;
    public string Extended { get; set; } = string.Empty;
    public string Street { get; set; } = string.Empty;
    public string Locality { get; set; } = string.Empty;
    public string Region { get; set; } = string.Empty;
    public string PostalCode { get; set; } = string.Empty;
    public string Country { get; set; } = string.Empty;

    /// <summary>TYPE values as written (for example "WORK").</summary>
    public List<string> Types { get; } = new();

    /// <summary>The address as one line, empty parts left out.</summary>
    public override string ToString() =>
        string.Join(", ", new[] { PostOfficeBox, Extended, Street, Locality, Region, PostalCode, Country }.Where(x => !string.IsNullOrWhiteSpace(x)));
}
