/*
 * Defines the serialized shape of a conversion request. ConvertFile is the root and may nest
 * ThumbnailData and SpreadsheetLayout, which in turn nests margins and page size. Every type here
 * is a plain data contract, so the DataMember names, not the C# names, fix the serialized keys.
 */
using System.Diagnostics;
using System.Runtime.Serialization;

namespace Storage.Server.Services.Documents.Entities;

/// <summary>
/// The contract Name sets the root element name in XML output, and the empty Namespace keeps
/// elements free of any XML namespace.
/// </summary>
[Serializable]
[DataContract(Name = "Converion", Namespace = "")]
public class ConvertFile
{
    /// <summary>
    /// Without EmitDefaultValue = false, a false value is still written out.
    /// </summary>
    [DataMember(Name = "async")]
    public bool Async { get; set; }

    /// <summary>
    /// Because IsRequired is set, deserializing input that lacks "filetype" throws a
    /// SerializationException instead of leaving the property null.
    /// </summary>
    [DataMember(Name = "filetype", IsRequired = true)]
    public string FileType { get; set; }

    [DataMember(Name = "key", IsRequired = true)]
    public string Key { get; set; }

    [DataMember(Name = "outputtype", IsRequired = true)]
    public string OutputType { get; set; }

    /// <summary>
    /// With EmitDefaultValue = false, a null Password is left out of the output entirely rather
    /// than written as null.
    /// </summary>
    [DataMember(Name = "password", EmitDefaultValue = false)]
    public string Password { get; set; }

    [DataMember(Name = "title")]
    public string Title { get; set; }

    [DataMember(Name = "thumbnail", EmitDefaultValue = false)]
    public ThumbnailData Thumbnail { get; set; }

    [DataMember(Name = "spreadsheetLayout", EmitDefaultValue = false)]
    public SpreadsheetLayout SpreadsheetLayout { get; set; }

    [DataMember(Name = "url", IsRequired = true)]
    public string Url { get; set; }

    [DataMember(Name = "region", IsRequired = true)]
    public string Region { get; set; }

    [DataMember(Name = "token", EmitDefaultValue = false)]
    public string Token { get; set; }
}

[Serializable]
[DataContract(Name = "thumbnail", Namespace = "")]
[DebuggerDisplay("{Height}x{Width}")]
public class ThumbnailData
{
    /// <summary>
    /// These are public fields rather than properties, and DataContract serializers handle marked
    /// fields the same way.
    /// </summary>
    [DataMember(Name = "aspect")]
    public int Aspect;

    [DataMember(Name = "first")]
    public bool First;

    [DataMember(Name = "height")]
    public int Height;

    [DataMember(Name = "width")]
    public int Width;

    [DataMember(Name = "format")]
    public int Format;
}

[Serializable]
[DataContract(Name = "spreadsheetLayout", Namespace = "")]
[DebuggerDisplay("SpreadsheetLayout {IgnorePrintArea} {Orientation} {FitToHeight} {FitToWidth} {Headings} {GridLines}")]
public class SpreadsheetLayout
{
    [DataMember(Name = "ignorePrintArea")]
    public bool IgnorePrintArea;

    /// <summary>
    /// Orientation is a free string, and nothing here checks its value.
    /// </summary>
    [DataMember(Name = "orientation")]
    public string Orientation;

    [DataMember(Name = "fitToHeight")]
    public int FitToHeight;

    [DataMember(Name = "fitToWidth")]
    public int FitToWidth;

    [DataMember(Name = "headings")]
    public bool Headings;

    [DataMember(Name = "gridLines")]
    public bool GridLines;

    /// <summary>
    /// Margins and PageSize keep the default EmitDefaultValue, so a null value is still written as
    /// a null entry.
    /// </summary>
    [DataMember(Name = "margins")]
    public LayoutMargins Margins;

    [DataMember(Name = "pageSize")]
    public LayoutPageSize PageSize;

    [Serializable]
    [DataContract(Name = "margins", Namespace = "")]
    [DebuggerDisplay("Margins {Top} {Right} {Bottom} {Left}")]
    public class LayoutMargins
    {
        /// <summary>
        /// Margin and page-size values are strings and are passed on without any numeric parsing
        /// here.
        /// </summary>
        [DataMember(Name = "left")]
        public string Left;

        [DataMember(Name = "right")]
        public string Right;

        [DataMember(Name = "top")]
        public string Top;

        [DataMember(Name = "bottom")]
        public string Bottom;
    }

    [Serializable]
    [DataContract(Name = "pageSize", Namespace = "")]
    [DebuggerDisplay("PageSize {Width} {Height}")]
    public class LayoutPageSize
    {
        [DataMember(Name = "height")]
        public string Height;

        [DataMember(Name = "width")]
        public string Width;
    }
}
