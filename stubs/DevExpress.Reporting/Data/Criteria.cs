// Stand-in for DevExpress criteria expressions (no registry serves it): parses a criteria expression ([Column]
// references, 'text' with '' for a quote, #date#, arithmetic, comparisons, And/Or/Not) and evaluates it per row
// through NCalc. Functions: Iif(condition, value, ..., else), Concat, IsNull(value[, replacement]), IsNullOrEmpty,
// ToStr, Upper, Lower, Trim, Len, Substring(text, start[, length]), Now, Today, and NCalc's own (Abs, Round, ...).
using System.ComponentModel;
using System.Globalization;
using System.Text;
using NCalc;
using NCalc.Handlers;

namespace DevExpress.Data.Filtering;

public class CriteriaOperator
{
    private const ExpressionOptions Options = ExpressionOptions.AllowNullParameter | ExpressionOptions.IgnoreCaseAtBuiltInFunctions;

    private static readonly object NotOwnFunction = new object();

    private readonly string expression;

    private CriteriaOperator(string expression) => this.expression = expression;

    /// <summary>The parsed expression, or null when it cannot be parsed.</summary>
    public static CriteriaOperator TryParse(string criteria)
    {
        try
        {
            CriteriaOperator result = new CriteriaOperator(Translate(criteria));
            return result.Create().HasErrors() ? null : result;
        }
        catch (Exception)
        { return null; }
    }

    // The criteria syntax in NCalc's: a quote inside text is \' and a backslash \\; a date is written
    // month/day/year, as NCalc reads it under the invariant culture.
    private static string Translate(string criteria)
    {
        StringBuilder result = new StringBuilder();
        for (int i = 0; i < criteria.Length; i++)
        {
            char c = criteria[i];
            if (c == '[')
            {
                int end = criteria.IndexOf(']', i);
                result.Append(criteria, i, end - i + 1);
                i = end;
            }
            else if (c == '#')
            {
                int end = criteria.IndexOf('#', i + 1);
                DateTime date = DateTime.Parse(criteria[(i + 1)..end], CultureInfo.InvariantCulture);
                result.Append('#').Append(date.ToString("MM/dd/yyyy HH:mm:ss", CultureInfo.InvariantCulture)).Append('#');
                i = end;
            }
            else if (c == '\'')
            {
                result.Append('\'');
                for (i++; criteria[i] != '\'' || (i + 1 < criteria.Length && criteria[i + 1] == '\''); i++)
                {
                    if (criteria[i] == '\'')
                    { i++; }
                    result.Append(criteria[i] is '\'' or '\\' ? "\\" + criteria[i] : criteria[i]);
                }
                result.Append('\'');
            }
            else
            { result.Append(c); }
        }
        return result.ToString();
    }

    private Expression Create() => new Expression(expression, CultureInfo.InvariantCulture) { Options = Options };

    internal object Evaluate(Func<string, object> field)
    {
        Expression evaluation = Create();
        evaluation.EvaluateParameter += (name, args) => args.Result = field(name);
        evaluation.EvaluateFunction += (name, args) =>
        {
            object result = Function(name, args.Parameters);
            if (result != NotOwnFunction)
            { args.Result = result; }
        };
        return evaluation.Evaluate();
    }

    private static object Function(string name, FunctionData parameters)
    {
        object Argument(int index) => parameters.Evaluate(index);
        string Text(int index) => Convert.ToString(Argument(index), CultureInfo.InvariantCulture);
        switch (name.ToLowerInvariant())
        {
            case "iif":
                for (int i = 0; i + 1 < parameters.Count; i += 2)
                {
                    if (Convert.ToBoolean(Argument(i)))
                    { return Argument(i + 1); }
                }
                return Argument(parameters.Count - 1);
            case "concat": return string.Concat(Enumerable.Range(0, parameters.Count).Select(Text));
            case "isnull": return parameters.Count == 1 ? Argument(0) == null : Argument(0) ?? Argument(1);
            case "isnullorempty": return string.IsNullOrEmpty(Text(0));
            case "tostr": return Text(0);
            case "upper": return Text(0)?.ToUpperInvariant();
            case "lower": return Text(0)?.ToLowerInvariant();
            case "trim": return Text(0)?.Trim();
            case "len": return Text(0)?.Length;
            case "substring": return parameters.Count == 2 ? Text(0).Substring(Convert.ToInt32(Argument(1))) : Text(0).Substring(Convert.ToInt32(Argument(1)), Convert.ToInt32(Argument(2)));
            case "now": return DateTime.Now;
            case "today": return DateTime.Today;
            default: return NotOwnFunction;
        }
    }
}

/// <summary>The properties of the rows an expression is evaluated on.</summary>
public class CriteriaCompilerDescriptor
{
    internal PropertyDescriptorCollection Properties { get; private init; }

    public static CriteriaCompilerDescriptor Get(PropertyDescriptorCollection properties) => new CriteriaCompilerDescriptor { Properties = properties };
}

public static class CriteriaCompiler
{
    /// <summary>A function evaluating the expression on a row: a [Column] is read through the descriptor's property of
    /// that name or, failing one, from the row as a dictionary (such as an ExpandoObject).</summary>
    public static Func<object, object> ToUntypedDelegate(CriteriaOperator criteria, CriteriaCompilerDescriptor descriptor)
    {
        ArgumentNullException.ThrowIfNull(criteria);
        return row => criteria.Evaluate(name =>
        {
            PropertyDescriptor property = descriptor?.Properties?.Find(name, false);
            if (property != null)
            { return property.GetValue(row); }
            return row is IDictionary<string, object> values && values.TryGetValue(name, out object value) ? value : null;
        });
    }
}
