namespace NorvaVel.Reports.Core.Models;

/// <summary>
/// Base of the settings models whose secret fields are stored encrypted: each names the purpose its
/// secrets are encrypted with and the configuration policy they follow.
/// </summary>
public abstract class EncryptionServiceCBC
{
    protected abstract EncryptionPurpose DecodePurpose { get; }

    protected abstract ConfigurationEncryptionPolicy ConfigurationPolicy { get; }
}
