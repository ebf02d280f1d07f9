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

    BigInt
}
