/*
 * StartImport and GetStatus both return WebReportsImportStatus, and later status checks are keyed
 * by a job Guid.
 */
using NorvaVel.Reports.Core.Models;

namespace NorvaVel.Reports.Core.Interfaces
{
    public interface IWebReportsImportService
    {
        WebReportsImportStatus StartImport(WebReportsImportRequest request, string userId);
        WebReportsImportStatus GetStatus(Guid jobId);
    }
}
