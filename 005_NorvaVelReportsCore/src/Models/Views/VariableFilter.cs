/*
 * Pairs a filter name with its statement text.
 */
namespace NorvaVel.Reports.Core.Models.Views
{
    public class VariableFilter
    {
        public string Name { get; set; }
        public string Statement { get; set; }
    }
}
