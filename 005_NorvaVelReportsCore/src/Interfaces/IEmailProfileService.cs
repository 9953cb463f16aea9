/*
 * Declares access to a single email profile: read it, replace it, or check whether one exists.
 */
using NorvaVel.Reports.Core.Models;

namespace NorvaVel.Reports.Core.Interfaces
{
    public interface IEmailProfileService
    {
        EmailProfileViewModel GetEmailProfile();
        void UpdateEmailProfile(EmailProfileViewModel emailProfile);
        bool Exists();
    }
}
