/*
 * Checks, before an extension operation, that each given directory can be created, written, read,
 * renamed and deleted, using a throwaway probe folder. IO and permission failures become
 * ExtensionMarketplaceException with a message naming the process account. Probe folders are
 * removed afterwards either way.
 */
using System.Security.Principal;
using IoFile = System.IO.File;
using IoPath = System.IO.Path;
using IoDirectory = System.IO.Directory;

namespace NorvaVel.Reports.Web.Services;

internal static class ExtensionStoragePreflight {
    internal static void EnsureWritable(params string[] directories) {
        foreach (var directory in directories) {
            // A unique probe name, so concurrent checks in the same directory use different paths.
            var probe = IoPath.Combine(directory, $".webreports-access-check-{Guid.NewGuid():N}");
            var renamed = $"{probe}-moved";
            try {
                IoDirectory.CreateDirectory(directory);
                IoDirectory.CreateDirectory(probe);
                var probeFile = IoPath.Combine(probe, "probe");
                IoFile.WriteAllText(probeFile, "WebReports extension storage check");
                IoFile.ReadAllText(probeFile);
                IoFile.Delete(probeFile);
                // The rename is part of the check too, so a folder that allows writes but not
                // moves still fails.
                IoDirectory.Move(probe, renamed);
                IoDirectory.Delete(renamed);
            } catch (Exception exception) when (exception is IOException or UnauthorizedAccessException) {
                throw new ExtensionMarketplaceException("The extension operation could not start. " + DescribeFailure(exception, directory));
            } finally {
                Cleanup(probe);
                Cleanup(renamed);
            }
        }
    }

    internal static string DescribeFailure(Exception exception, string? directory = null) {
        var account = Environment.UserName;
        // On Windows the account comes from WindowsIdentity, which gives the full process identity
        // name instead of the bare user name.
        if (OperatingSystem.IsWindows()) {
            using var identity = WindowsIdentity.GetCurrent();
            account = identity.Name;
        }
        var location = directory is null ? "the extension storage folders" : $"'{directory}'";
        return $"WebReports cannot access {location} using application account '{account}'. " +
            "Ask your server administrator to grant this account read, write, and delete access (Modify on Windows) to the configured extension, staging, and archive folders, or have an administrator deploy the extension. " +
            "WebReports can continue running. Details: " + exception.Message;
    }

    /// <summary>
    /// Cleanup failures are only logged, so they never replace an error that is already being
    /// thrown.
    /// </summary>
    private static void Cleanup(string directory) {
        try {
            if (IoDirectory.Exists(directory)) IoDirectory.Delete(directory, recursive: true);
        } catch (Exception exception) when (exception is IOException or UnauthorizedAccessException) {
            Serilog.Log.Warning(exception, "Could not remove extension storage access probe {ProbePath}.", directory);
        }
    }
}
