/*
 * Three outcome codes; Success is 0 and so the default value.
 */
namespace NorvaVel.Reports.Core.Models
{
    public enum RevQStatusCode
    {
        Success,
        Fail,
        Warning
    }
}
