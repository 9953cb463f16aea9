namespace NorvaVel.Reports.Core.Models;

/// <summary>
/// A calculated column: its criteria expression, the .NET type name of its values, and whether it
/// applies to the detail grid, the summary grid or both.
/// </summary>
public class ExpressionModel
{
    public string ColumnName { get; set; }
    public string DataType { get; set; }
    public string ExpressionString { get; set; }
    public bool DetailExpression { get; set; }
    public bool SummaryExpression { get; set; }
}
