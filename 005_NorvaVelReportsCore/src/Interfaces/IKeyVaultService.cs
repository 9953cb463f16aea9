/*
 * Exposes two read-only string values, Default and KeyControllers.
 */
using NorvaVel.Reports.Core.Models;

namespace NorvaVel.Reports.Core.Interfaces;
public interface IKeyVaultService
{
    string Default { get; }
    string KeyControllers { get; }
}
