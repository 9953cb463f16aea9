/*
 * Declares database upkeep; IsDatabaseExceed returns the measured size through an out decimal
 * beside its boolean answer.
 */
using NorvaVel.Reports.Core.Models;
using NorvaVel.Reports.Core.Models.Options;

namespace NorvaVel.Reports.Core.Interfaces;

public interface IDatabaseMaintenance
{
    DatabaseMaintenanceOptions MaintenanceOptions { get; }

    DBStatistics GetCurrentStatistics();
    bool IsDatabaseExceed(out decimal size);
    void Shrink();
    void MaintainIndexes();
}
