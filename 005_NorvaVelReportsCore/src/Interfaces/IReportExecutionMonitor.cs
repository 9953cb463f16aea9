/*
 * Start returns a Guid for Complete or Fail to take, and Complete optionally takes a result size.
 */
using NorvaVel.Reports.Core.Models;

namespace NorvaVel.Reports.Core.Interfaces;

public interface IReportExecutionMonitor
{
    Guid Start(QueueWorkItemMetadata metadata);
    void Complete(Guid id, long? resultDataBytes = null);
    void Fail(Guid id);
}
