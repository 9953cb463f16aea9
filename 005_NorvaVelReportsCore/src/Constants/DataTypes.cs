namespace NorvaVel.Reports.Core.Constants;

/// <summary>
/// Value types of filter and expression columns; the statement builder quotes a value by its type.
/// </summary>
public enum DataTypes
{
    TypeUnknown,
    TypeString,
    TypeInteger,
    TypeNumber,
    TypeBoolean,
    TypeDateTime,
    TypeTime
}
