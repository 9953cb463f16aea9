/*
 * Sealed entity tracking one report run: instance, host, process, report and connection names,
 * user, queue type, action, status, UTC timestamps, peak memory and CPU, and result size.
 */
using System;

namespace NorvaVel.Reports.Database.Entities;

public sealed class StatisticsReportActivity
{
    public string Id { get; set; }
    public string InstanceId { get; set; }
    public string HostName { get; set; }
    public int? ProcessId { get; set; }
    public string ReportName { get; set; }
    public string ReportDescription { get; set; }
    public string ConnectionName { get; set; }
    public string UserId { get; set; }
    public string UserName { get; set; }
    public string QueueType { get; set; }
    public string Action { get; set; }
    public string Status { get; set; }
    public DateTime SubmittedAtUtc { get; set; }
    /// <summary>
    /// Start and finish are nullable, so a run still waiting or in progress can be stored;
    /// submission and last update always hold a value.
    /// </summary>
    public DateTime? StartedAtUtc { get; set; }
    public DateTime? FinishedAtUtc { get; set; }
    public DateTime LastUpdatedAtUtc { get; set; }
    public long? MaximumWorkingSetBytes { get; set; }
    public double? MaximumCpuPercent { get; set; }
    /// <summary>
    /// Nullable long, so rows written before this column existed hold null.
    /// </summary>
    public long? ResultDataBytes { get; set; }
}
