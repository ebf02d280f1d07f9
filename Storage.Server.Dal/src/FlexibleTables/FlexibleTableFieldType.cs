namespace Storage.Server.Dal.FlexibleTables;

/// <summary>
/// Storage type of a field; None is the zero value.
/// </summary>
public enum FlexibleTableFieldType
{
    None,

    Int,

    String,

    Double,

    Boolean,

    BigInt,

    /// <summary>Unicode string; shares the string value table with String.</summary>
    NStr,

    /// <summary>Date; its values are kept in the FlexibleFieldDate table.</summary>
    Data
}
