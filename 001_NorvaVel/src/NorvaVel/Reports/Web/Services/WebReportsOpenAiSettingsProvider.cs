/*
 * Supplies the current API key setting, read from the options monitor on every call so that a
 * reloaded configuration is picked up by the next call. The key is trimmed, and a missing key
 * becomes an empty string.
 */
using System;
using NorvaVel.Reports.Core.Models.Options;
using NorvaVel.Reports.Extensibility;
using Microsoft.Extensions.Options;

namespace NorvaVel.Reports.Web.Services
{
    public sealed class WebReportsOpenAiSettingsProvider : IWebReportsOpenAiSettingsProvider
    {
        private readonly IOptionsMonitor<APISettingsOptions> options;

        public WebReportsOpenAiSettingsProvider(IOptionsMonitor<APISettingsOptions> options)
        {
            this.options = options;
        }

        public WebReportsOpenAiSettings GetCurrent()
        {
            APISettingsOptions current = options.CurrentValue;
            return new WebReportsOpenAiSettings(
                current.Beltalor_APIKey?.Trim() ?? string.Empty);
        }
    }
}
