/*
 * Serializable result bundling a message with view, output, XML output and parameter strings, each
 * a plain settable string.
 */
using System;

namespace NorvaVel.Reports.Core.Models.DataService
{
    [Serializable]
    public class OpenCompletedResult
    {
        public string Message { get; set; }
        public string View { get; set; }
        public string Output { get; set; }
        public string OutputXml { get; set; }
        public string Parameters { get; set; }
    }
}
