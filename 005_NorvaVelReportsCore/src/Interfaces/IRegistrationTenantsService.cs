/*
 * Declares tenant registration records addressed by integer id, plus checks. CheckRegistration
 * takes the last check date. CheckIfEmailDomainIsValid treats the address as registered unless
 * told otherwise.
 */
using NorvaVel.Reports.Core.Models;

namespace NorvaVel.Reports.Core.Interfaces;

public interface IRegistrationTenantsService
{
    IEnumerable<TenantViewModel> GetTenantsRegistration();

    void UpdateTenantRegistration(TenantViewModel viewModel, string userId, string status);

    void ValidationException(TenantViewModel viewModel);

    void CheckRegistration(DateTime lastCheckDate);

    bool CheckForTenants();

    void DeleteTenantRegistration(int id);

    TenantViewModel GetTenantBy(int id);

    bool CheckIfEmailDomainIsValid(string emailAdress, bool isRegistered = true);
}
