/*
 * Declares reading and updating registration. The update overload with IsOffline extends the
 * three-argument one. CheckRegistration returns a DateTime, while CheckRegistrationNoDateCheck
 * returns nothing.
 */
using NorvaVel.Reports.Core.Models;

namespace NorvaVel.Reports.Core.Interfaces;

public interface IRegistrationService
{
    RegistrationViewModel GetRegistration();

    RegistrationViewModel GetRegistration(bool RawStatus);

    void UpdateRegistration(RegistrationViewModel emailProfile, string userId, string uniqueID);

    void UpdateRegistration(RegistrationViewModel emailProfile, string userId, string uniqueID, bool IsOffline);

    DateTime CheckRegistration();

    void CheckRegistrationNoDateCheck();

    void MigrationProcess();
}
