/*
 * Pairs an operator string, POperator, with a Name string.
 */
namespace NorvaVel.Reports.Core.Models.Parameters
{
    public class ParameterOperator
    {
        public string POperator { get; set; }
        public string Name { get; set; }  
    }
}
