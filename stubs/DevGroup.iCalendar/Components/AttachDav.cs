// Stand-in for DevGroup.iCalendar (not served by any registry): the ATTACH property.
namespace DevGroup.iCalendar.Components;

/// <summary>
/// An attachment: inline (Encoding "BASE64", Value "BINARY", Binary set) or by reference (Uri set).
/// FileHash is the upper-case hex SHA-1 of the base64 text of the content.
/// </summary>
public class AttachDav
{
    public string Encoding { get; set; }

    public string Value { get; set; }

    public string FmtType { get; set; }

    public string FileName { get; set; }

    public byte[] Binary { get; set; }

    public string FileHash { get; set; }

    public string Uri { get; set; }
}
