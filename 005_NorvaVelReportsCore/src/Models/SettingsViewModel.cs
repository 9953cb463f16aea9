/*
 * Pairs an id with a version string for the settings view.
 */
using System;

namespace NorvaVel.Reports.Core.Models
{
    public class SettingsViewModel
    {
        public string Id { get; set; }
        public string Version { get; set; }
    }
}
