using System.ComponentModel.DataAnnotations;

namespace NorvaVel.Reports.Core.Models
{
    /// <summary>
    /// Carries the rewritten input, a user message, and whether anything was found.
    /// </summary>
    public class SQLInjectionModel
    {
        public string value { get; set; }// modified variable
        public string Message { get; set; }// user message
        public bool found { get; set; }// did it find any threats
    }
}
