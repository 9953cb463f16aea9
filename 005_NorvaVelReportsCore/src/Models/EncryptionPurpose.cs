namespace NorvaVel.Reports.Core.Models;

/// <summary>
/// Stored as a byte. Data is encrypted with a purpose, so existing values must not be renumbered.
/// </summary>
public enum EncryptionPurpose : byte
{
    ApplicationRegistration = 1,
    TenantRegistration = 2,
    ConnectionProfile = 3,
    ConnectionPrivate = 4,
    EmailProfile = 5,
    UserDefinedField = 6,
    ConfigurationSecret = 7,
    ReportData = 8,
    ReportParameters = 9,
    ScheduledReportParameters = 10,
    ExtensionEntitlement = 11
}
