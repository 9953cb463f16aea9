/*
 * Serializable wrapper around a single Info string and no other state.
 */
using System;

namespace NorvaVel.Reports.Core.Models.DataService
{
    [Serializable]
    public class ServiceCompletedOkta
    {
        public string Info { get; set; }

    }
}
