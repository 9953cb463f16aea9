/*
 * Binds report-request query values into a serializable model and turns the packed Parameters
 * string into parameter view models. ViewParameters is recomputed on every read from Parameters
 * alone. It splits the string on the literal "Parameter?" marker, then splits each chunk into a
 * name and a value. Names are trimmed, stripped of question marks, upper-cased and wrapped as
 * "?NAME?".
 */
using System;
using System.Collections.Generic;
using System.Linq;
using NorvaVel.Reports.Web.Models;
using Microsoft.AspNetCore.Mvc;

namespace NorvaVel.Reports.Core.Models
{
    [Serializable]
    public class ApiQuery
    {
        /// <summary>
        /// Type must be non-null before either flag is read; the match is exact and case-sensitive.
        /// </summary>
        public bool IsFinishedReport { get { return Type.Equals("Finished Report"); } }
        public bool IsVisualize { get { return Type.Equals("Visualize"); } }

        [FromQuery]
        public string Report { get; set; }
        [FromQuery]
        public string Connection { get; set; }
        [FromQuery]
        public string PageTitle { get; set; }
        public string ConnectionId { get; set; }
        public string ViewId { get; set; }
        [FromQuery]
        public string Type { get; set; }
        [FromQuery]
        public bool UseSavedData { get; set; }
        [FromQuery]
        public string Parameters { get; set; }
        [FromQuery]
        public bool SaveFile { get; set; }
        [FromQuery]
        public string ExportType { get; set; }
        public string AssignmentId { get; set; }
        public string ReportTypeForParameter { get; set; }

        /// <summary>
        /// Bound from the query key "iframe" rather than from the property name.
        /// </summary>
        [FromQuery(Name = "iframe")]
        public bool IsIFrame { get; set; }
        /// <summary>
        /// Returns an empty array when Parameters is null or empty. If parsing throws, the
        /// parameters collected before the failure are still returned.
        /// </summary>
        public ParameterViewModel[] ViewParameters
        {
            get
            {
                List<ParameterViewModel> parameters = new List<ParameterViewModel>();
                try
                {
                    if (!string.IsNullOrEmpty(Parameters))
                    {
                        // For example,
                        // "Parameter?Year=('2020')Parameter?Who=WRUseExplicitValue(x)" yields the
                        // chunks "Year=('2020')" and "Who=WRUseExplicitValue(x)".
                        var paramSplit = Parameters.Split("Parameter?", StringSplitOptions.RemoveEmptyEntries);
                        if (paramSplit != null && paramSplit.Any())
                        {
                            foreach (var param in paramSplit)
                            {
                                // The explicit-value marker is checked first, so that marker's
                                // leading "=" is not taken as the plain separator; such values
                                // keep their parentheses and quotes, so "(x)" stays "(x)".
                                if (param.Contains("=WRUseExplicitValue"))
                                {
                                    var splitParam = param.Split("=WRUseExplicitValue", StringSplitOptions.RemoveEmptyEntries);
                                    // A chunk with nothing after the separator yields one piece
                                    // and is skipped.
                                    if (splitParam.Count() > 1)
                                    {
                                        var pName = splitParam[0].Trim().Replace("?", "").ToUpper();
                                        var pValue = splitParam[1];

                                        parameters.Add(new ParameterViewModel(true)
                                        {
                                            Name = $"?{pName}?",
                                            Value = pValue
                                        });
                                    }
                                }
                                else
                                {
                                    // Only the text between the first and second "=" is used, so
                                    // "a=b=c" gives the value "b".
                                    var splitParam = param.Split("=", StringSplitOptions.RemoveEmptyEntries);
                                    if (splitParam.Count() > 1)
                                    {
                                        var pName = splitParam[0].Trim().Replace("?", "").ToUpper();
                                        // Strips parentheses and single quotes, so "('2020')"
                                        // becomes "2020".
                                        var pValue = splitParam[1].Replace("(", "").Replace(")", "").Replace("'", "");

                                        parameters.Add(new ParameterViewModel(true)
                                        {
                                            Name = $"?{pName}?",
                                            Value = pValue
                                        });
                                    }
                                }
                            }
                        }
                    }
                }
                catch (Exception e)
                {
                    var error = e.Message;
                }

                return parameters.ToArray();
            }
        }
    }
}
