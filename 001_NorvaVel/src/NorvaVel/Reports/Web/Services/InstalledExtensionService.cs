/*
 * Keeps the stored installed-extension records in step with what the extension catalog reports as
 * loaded. GetAllAsync reads every record, removes finished uninstalls, and copies state, restart
 * flag, error detail and a missing signer thumbprint from matching catalog entries. It saves once,
 * and only if something changed. UpsertAsync and MarkPendingUninstallAsync write the states that
 * GetAllAsync later reconciles, and both set RestartRequired so a record stays flagged until the
 * catalog reports it.
 */
using NorvaVel.Reports.Database;
using NorvaVel.Reports.Database.Entities;
using NorvaVel.Reports.Web.Extensions.CustomerModules;
using Microsoft.EntityFrameworkCore;

namespace NorvaVel.Reports.Web.Services;

public sealed class InstalledExtensionService
{
  private readonly WebReportsDatabaseContext dbContext;
  private readonly ExtensionCatalog catalog;

  public InstalledExtensionService(WebReportsDatabaseContext dbContext, ExtensionCatalog catalog)
  {
    this.dbContext = dbContext;
    this.catalog = catalog;
  }

  public async Task<IReadOnlyList<InstalledExtension>> GetAllAsync(CancellationToken cancellationToken)
  {
    var records = await dbContext.InstalledExtensions.OrderBy(item => item.DisplayName).ThenBy(item => item.ExtensionId).ToArrayAsync(cancellationToken).ConfigureAwait(false);
    var changed = false;
    // Loops over a snapshot of the array; reassigning records inside the loop only shapes the
    // array that is returned, so deleted records are left out of the result.
    foreach (var record in records.ToArray())
    {
      var isLoaded = catalog.TryGet(record.ExtensionId, out var descriptor);
      // A pending uninstall completes only once the catalog no longer has the extension; while it
      // is still loaded the record keeps its pending state unchanged.
      if (record.State == "PendingUninstall")
      {
        if (!isLoaded)
        {
          dbContext.InstalledExtensions.Remove(record);
          records = records.Where(item => item != record).ToArray();
          changed = true;
        }

        continue;
      }

      // Records whose extension is missing, or loaded at another version (compared
      // case-insensitively), keep their stored values: stored 1.2.0 against catalog 1.3.0 is
      // skipped.
      if (!isLoaded || !string.Equals(descriptor!.Version, record.InstalledVersion, StringComparison.OrdinalIgnoreCase))
        continue;

      var state = descriptor.Status switch
      {
        ExtensionLoadStatus.Active => "Active",
        ExtensionLoadStatus.Disabled => "Disabled",
        ExtensionLoadStatus.Failed => "Failed",
        _ => record.State
      };
      // Any status other than the three named keeps the stored state and sets RestartRequired, so
      // only a recognized status clears the restart flag.
      var restartRequired = descriptor.Status is not ExtensionLoadStatus.Active and not ExtensionLoadStatus.Disabled and not ExtensionLoadStatus.Failed;
      // Only Failed and Disabled carry error detail; an Active extension clears LastError to null.
      var statusDetail = descriptor.Status is ExtensionLoadStatus.Failed or ExtensionLoadStatus.Disabled ? descriptor.StatusDetail : null;
      var signerThumbprint = record.PackageSignerThumbprint;
      // A stored thumbprint always wins; the catalog's value only fills a blank one.
      if (string.IsNullOrWhiteSpace(signerThumbprint) && !string.IsNullOrWhiteSpace(descriptor.SignerThumbprint))
        signerThumbprint = descriptor.SignerThumbprint;
      // Unchanged records are skipped so UpdatedAtUtc moves only on a real change and no save is
      // triggered.
      if (record.State == state && record.RestartRequired == restartRequired && record.LastError == statusDetail && record.PackageSignerThumbprint == signerThumbprint)
        continue;
      record.State = state;
      record.RestartRequired = restartRequired;
      record.LastError = statusDetail;
      record.PackageSignerThumbprint = signerThumbprint;
      record.UpdatedAtUtc = DateTime.UtcNow;
      changed = true;
    }

    // All removals and updates go out in one save.
    if (changed)
      await dbContext.SaveChangesAsync(cancellationToken).ConfigureAwait(false);

    return records;
  }

  /// <summary>
  /// Creates the record on first install, keeping its InstalledAtUtc afterwards; every call
  /// overwrites version, hash, signer, user and state, clears LastError and sets RestartRequired.
  /// SingleOrDefaultAsync throws if two records share the id.
  /// </summary>
  public async Task UpsertAsync(AvailableExtension extension, string state, string? userName, CancellationToken cancellationToken)
  {
    var now = DateTime.UtcNow;
    var record = await dbContext.InstalledExtensions.SingleOrDefaultAsync(item => item.ExtensionId == extension.Id, cancellationToken).ConfigureAwait(false);
    if (record is null)
    {
      record = new InstalledExtension { ExtensionId = extension.Id, InstalledAtUtc = now };
      dbContext.InstalledExtensions.Add(record);
    }

    record.DisplayName = extension.DisplayName;
    record.InstalledVersion = extension.Version;
    record.State = state;
    record.PackageSha256 = extension.PackageSha256;
    record.PackageSignerThumbprint = extension.PackageSignerThumbprint;
    record.UpdatedAtUtc = now;
    record.InstalledBy = userName;
    record.RestartRequired = true;
    record.LastError = null;
    await dbContext.SaveChangesAsync(cancellationToken).ConfigureAwait(false);
  }

  /// <summary>
  /// Unknown ids are ignored without error; a marked record is later deleted by GetAllAsync once
  /// the catalog stops listing the extension.
  /// </summary>
  public async Task MarkPendingUninstallAsync(string extensionId, string? userName, CancellationToken cancellationToken)
  {
    var record = await dbContext.InstalledExtensions.SingleOrDefaultAsync(item => item.ExtensionId == extensionId, cancellationToken).ConfigureAwait(false);
    if (record is null)
      return;
    record.State = "PendingUninstall";
    record.RestartRequired = true;
    record.UpdatedAtUtc = DateTime.UtcNow;
    record.InstalledBy = userName;
    record.LastError = null;
    await dbContext.SaveChangesAsync(cancellationToken).ConfigureAwait(false);
  }
}
