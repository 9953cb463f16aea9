namespace NorvaVel.Reports.Core.Models;

/// <summary>
/// Stored as a byte. Data is encrypted with a purpose, so existing values must not be renumbered.
/// </summary>
public enum EncryptionPurpose : byte
{
    // The purpose of the EncryptionServiceCBC overloads that take none; no other data uses 0.
    General = 0,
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
