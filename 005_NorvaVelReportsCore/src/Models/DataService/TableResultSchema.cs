using System.Data;

namespace NorvaVel.Reports.Core.Models.DataService;

/// <summary>
/// JSON-serializable description of a query result's columns and DataTable-equivalent types.
///
/// <para>Header content:</para>
/// <code>
/// {
///   "version": 1,
///   "columns": [
///     { "name": "CLIENT ID",       "dataType": "System.String" },
///     { "name": "BILLING CLIENT",  "dataType": "System.Boolean" },
///     { "name": "SAVED DATE",      "dataType": "System.DateTime", "dateTimeMode": 3 },
///     { "name": "ENTRY AMOUNT",    "dataType": "System.Decimal" }
///   ]
/// }
/// </code>
/// </summary>
public sealed class TableResultSchema
{
    /// <summary>Header name that carries the schema.</summary>
    public const string RequestHeader = "X-WebReports-Result-Schema";

    /// <summary>Schema version.</summary>
    public const string RequestedVersion = "1";

    /// <summary>
    /// The switch maps every RequestedVersion string to 1, so Version starts at 1 whatever that
    /// constant holds.
    /// </summary>
    public int Version { get; set; } = RequestedVersion switch { "1" => 1, _ => 1 };
    public List<TableResultColumn> Columns { get; set; } = new();

    /// <summary>Types we promise to handle. Anything outside this set returns null
    /// from <see cref="FromTable"/>.</summary>
    private static readonly HashSet<Type> SupportedTypes = new()
    {
        typeof(string),
        typeof(bool),
        typeof(byte), typeof(sbyte),
        typeof(short), typeof(ushort),
        typeof(int), typeof(uint),
        typeof(long), typeof(ulong),
        typeof(float), typeof(double), typeof(decimal),
        typeof(DateTime), typeof(DateTimeOffset), typeof(TimeSpan),
        typeof(Guid),
        typeof(char),
        typeof(byte[])
    };

    /// <summary>
    /// Returns null as soon as any column type is outside SupportedTypes, so a caller gets either a
    /// full schema or none. A table with no columns yields a schema with an empty column list.
    /// </summary>
    public static TableResultSchema? FromTable(DataTable table)
    {
        var schema = new TableResultSchema();
        foreach (DataColumn col in table.Columns)
        {
            if (!SupportedTypes.Contains(col.DataType))
                return null;

            // Columns keep table order. DataType uses the type's full name, for example
            // "System.Byte[]" for byte arrays, and DateTimeMode is left null for every
            // non-DateTime column.
            schema.Columns.Add(new TableResultColumn
            {
                Name = col.ColumnName,
                DataType = col.DataType.FullName!,
                DateTimeMode = col.DataType == typeof(DateTime) ? (int?)col.DateTimeMode : null
            });
        }
        return schema;
    }
}

/// <summary>One column description. <see cref="DateTimeMode"/> is only set for
/// <c>System.DateTime</c> columns and holds the column's
/// <see cref="System.Data.DataSetDateTime"/> value.</summary>
public sealed class TableResultColumn
{
    /// <summary>
    /// The null! initializers only quiet nullability warnings; these stay null until assigned.
    /// </summary>
    public string Name { get; set; } = null!;
    public string DataType { get; set; } = null!;
    public int? DateTimeMode { get; set; }
}
