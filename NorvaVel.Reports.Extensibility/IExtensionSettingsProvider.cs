namespace NorvaVel.Reports.Extensibility;

/// <summary>
/// The host's source of module settings, registered as a singleton. No member is called by the
/// host code yet.
/// </summary>
public interface IExtensionSettingsProvider
{
}
