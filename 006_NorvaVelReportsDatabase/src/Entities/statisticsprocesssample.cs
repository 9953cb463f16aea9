/*
 * Sealed entity for one point-in-time sample of a process, identified by instance, host and
 * process id, with memory and CPU readings and counts of waiting, active, completed and failed
 * work per queue kind.
 */
using System;

namespace NorvaVel.Reports.Database.Entities;

public sealed class StatisticsProcessSample
{
    public string Id { get; set; }
    public string InstanceId { get; set; }
    public string HostName { get; set; }
    public int ProcessId { get; set; }
    public DateTime SampledAtUtc { get; set; }
    /// <summary>
    /// Nullable, so a sample can be saved when working set or CPU was not read.
    /// </summary>
    public long? WorkingSetBytes { get; set; }
    public double? CpuPercent { get; set; }
    public int InMemoryWaiting { get; set; }
    public int InMemoryActive { get; set; }
    public int SchedulerWaiting { get; set; }
    public int SchedulerActive { get; set; }
    public int InteractiveActive { get; set; }
    public int QueueDownloadCompleted { get; set; }
    public int InteractiveCompleted { get; set; }
    public int SchedulerCompleted { get; set; }
    public int Failed { get; set; }
    public int QueueDownloadFailed { get; set; }
    public int InteractiveFailed { get; set; }
    public int SchedulerFailed { get; set; }
}
