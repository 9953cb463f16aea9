using NorvaVel.Reports.Core.Interfaces;

namespace NorvaVel.Reports.Services
{
    /// <summary>
    /// The data protection purposes: Default for emailed tokens and links, KeyControllers for ids
    /// the controllers hand to the browser. Changing one makes values protected before unreadable.
    /// </summary>
    public class KeyVaultService : IKeyVaultService
    {
        public string Default => "NorvaVel.Reports.Default";

        public string KeyControllers => "NorvaVel.Reports.Controllers";
    }
}
