/*
 * Declares a refreshable cache: IsInitialized and IsActive report its state, and the Try method
 * hands back identity values through out parameters.
 */
namespace NorvaVel.Reports.Core.Interfaces;

public interface IRegistrationAuthorizationCache
{
    bool IsInitialized { get; }
    bool IsActive { get; }

    bool IsEmailDomainValid(string emailAddress);
    bool TryGetCompletedReportIdentity(out int companyId, out string uniqueId);
    Task RefreshAsync(CancellationToken cancellationToken = default);
}
