/*
 * Holds a value, the selected option and a returned name.
 */
namespace NorvaVel.Reports.Core.Models.Views
{
    public class VGroup
    {
        public string Value { get; set; }
        public string SelectedOption { get; set; }
        public string ReturnedName {get;set;}
    }
}
