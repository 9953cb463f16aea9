/*
 * Declares access to named configuration sections stored as string key-value dictionaries: check
 * that a section exists, read it, add it, and update one or several sections at once. It also
 * exposes a revision string that can be touched, resets and default setup for the report and
 * branding sections, and getters for three email templates.
 */
using NorvaVel.Reports.Core.Models;
using System.Collections.Generic;

namespace NorvaVel.Reports.Core.Interfaces
{
    public interface IConfigurationService
    {
        string GetConfigurationRevision();

        void TouchConfigurationRevision();

        void SetDefaultConfiguration();

        void ResetDefaultReportConfiguration();

        void ResetDefaultBrandingConfiguration();
        bool IsSectionDefined(string sectionName);
        IDictionary<string, string> GetConfiguration(string sectionName);
        string GetEmailTemplate();
        string GetPasswordResetEmailTemplate();
        string GetForgotUsernameEmailTemplate();
        void AddConfiguration(string sectionName, IDictionary<string, string> configuration);
        void UpdateConfiguration(string sectionName, IDictionary<string, string> configuration);
        void UpdateConfigurations(IDictionary<string, IDictionary<string, string>> configurations);
        void SetDefaultReportsConfiguration();
        void SetDefaultBrandingConfiguration();
    }
}
