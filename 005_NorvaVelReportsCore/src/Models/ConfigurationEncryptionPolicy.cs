namespace NorvaVel.Reports.Core.Models;

/// <summary>
/// How secret settings are kept in configuration: RequireTokenized keeps them only in their
/// encrypted, tokenized form.
/// </summary>
public enum ConfigurationEncryptionPolicy
{
    RequireTokenized
}
