namespace NorvaVel.Reports.Extensibility;

/// <summary>
/// The OpenAI settings configured in WebReports, read anew on each call.
/// </summary>
public interface IWebReportsOpenAiSettingsProvider
{
    WebReportsOpenAiSettings GetCurrent();
}

/// <summary>
/// A class rather than a record, so the key never appears in a generated ToString.
/// </summary>
public sealed class WebReportsOpenAiSettings
{
    public WebReportsOpenAiSettings(string apiKey)
    {
        ApiKey = apiKey;
    }

    /// <summary>
    /// Trimmed; empty when no key is configured.
    /// </summary>
    public string ApiKey { get; }
}
