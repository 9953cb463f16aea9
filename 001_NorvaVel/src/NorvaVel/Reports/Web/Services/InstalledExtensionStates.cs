/*
 * Defines six string constants for installed extension states: active, disabled and failed, plus
 * three pending ones for restart, update and uninstall.
 */
namespace NorvaVel.Reports.Web.Services;

public static class InstalledExtensionStates
{
    public const string PendingRestart = "PendingRestart";
    public const string PendingUpdate = "PendingUpdate";
    public const string Active = "Active";
    public const string PendingUninstall = "PendingUninstall";
    public const string Failed = "Failed";
    public const string Disabled = "Disabled";
}
