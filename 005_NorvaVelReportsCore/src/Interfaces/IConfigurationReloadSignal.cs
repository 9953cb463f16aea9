/*
 * Declares a change token for configuration reloads and a method that signals a change.
 */
using Microsoft.Extensions.Primitives;

namespace NorvaVel.Reports.Core.Interfaces
{
    public interface IConfigurationReloadSignal
    {
        IChangeToken GetReloadToken();

        void NotifyChanged();
    }
}
