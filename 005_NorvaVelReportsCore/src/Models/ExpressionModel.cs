namespace NorvaVel.Reports.Core.Models;

/// <summary>
/// A calculated column: its criteria expression, the .NET type name of its values, and whether it
/// applies to the detail grid, the summary grid or both.
/// </summary>
public class ExpressionModel
{
    public string ColumnName { get; set; }
    /// <summary>The expression form's type names Number, String and DateTime stand for System.Decimal, System.String and System.DateTime.</summary>
    public string DataType { get; set => field = value is "Number" ? "System.Decimal" : value is "String" or "DateTime" ? "System." + value : value; }
    public string ExpressionString { get; set; }
    public bool DetailExpression { get; set; }
    public bool SummaryExpression { get; set; }
}
