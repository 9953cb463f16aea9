/*
 * Serializable model carrying only a UserName string and nothing else.
 */
using System;

namespace NorvaVel.Reports.Core.Models.DataService
{
    [Serializable]
    public class ServiceCompletedParameter
    {
        public string UserName { get; set; }
    }
}
