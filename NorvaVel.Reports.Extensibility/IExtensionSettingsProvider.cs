namespace NorvaVel.Reports.Extensibility;

/// <summary>
/// The host's source of module settings, registered as a singleton.
/// </summary>
public interface IExtensionSettingsProvider
{
    /// <summary>
    /// The module's settings by key, as text: the saved value, else the manifest default.
    /// </summary>
    Task<IReadOnlyDictionary<string, string>> GetSettingsAsync(string moduleId, CancellationToken cancellationToken = default);
}
