/*
 * Describes a named expression with its text, data type and detail and summary flags, compared by
 * value.
 */
namespace NorvaVel.Reports.Core.Models.Views
{
    public class Expression
    {
        public bool DetailExpression { get; set; }
        public bool SummaryExpression { get; set; }
        public string Name { get; set; }
        public string Exp { get; set; }
        public string DataType { get; set; }

        /// <summary>
        /// Two expressions are equal when all five members match; &amp; evaluates every comparison.
        /// GetHashCode uses the same five members, so equal objects give equal hashes.
        /// </summary>
        public override bool Equals(object obj)
        {
            var eo = (Expression)obj;
            if (DetailExpression == eo.DetailExpression & SummaryExpression == eo.SummaryExpression & Name == eo.Name & Exp == eo.Exp & DataType == eo.DataType)
            {
                return true;
            }
            else
            {
                return false;
            }
        }
        public override int GetHashCode()
        {
         return DetailExpression.GetHashCode() ^ SummaryExpression.GetHashCode() ^ Name.GetHashCode() ^ Exp.GetHashCode() ^ DataType.GetHashCode();
        }
    }
}
