/*
 * Plain data holders for a queue dashboard, with no logic and every property settable. One
 * dashboard snapshot carries per-queue summaries and individual queue items. It also holds current
 * process telemetry and two sample histories, each with its own bucket size and time window.
 * Alongside these are the host and process choices used to pick whose statistics are shown.
 */
using Microsoft.Extensions.Options;

namespace NorvaVel.Reports.Web.Services;

/// <summary>
/// One queued job. Its start, finish, host, process and resource fields are nullable, so an item
/// can carry none of these values.
/// </summary>
public sealed class QueueItemSnapshot
{
    public Guid Id { get; set; }
    public string? ReportName { get; set; }
    public string? ReportDescription { get; set; }
    public string? ConnectionName { get; set; }
    public string? UserId { get; set; }
    public string? UserName { get; set; }
    public string? QueueType { get; set; }
    public string? Action { get; set; }
    public string? Status { get; set; }
    public DateTimeOffset SubmittedAtUtc { get; set; }
    public DateTimeOffset? StartedAtUtc { get; set; }
    public DateTimeOffset? FinishedAtUtc { get; set; }
    public string? HostName { get; set; }
    public int? ProcessId { get; set; }
    public long? MaximumWorkingSetBytes { get; set; }
    public double? MaximumCpuPercent { get; set; }
    public long? ResultDataBytes { get; set; }
}

public sealed class QueueDashboardSnapshot
{
    public DateTimeOffset GeneratedAtUtc { get; set; }
    /// <summary>
    /// Queues, Items and PerformanceHistory are null until assigned, unlike RetentionHistory,
    /// AvailableHosts and AvailableProcesses, which default to empty arrays; code building a
    /// snapshot must set these three.
    /// </summary>
    public IReadOnlyCollection<QueueSummarySnapshot> Queues { get; set; } = null!;
    public IReadOnlyCollection<QueueItemSnapshot> Items { get; set; } = null!;
    public ProcessTelemetrySnapshot? Process { get; set; }
    public IReadOnlyCollection<QueuePerformanceSampleSnapshot> PerformanceHistory { get; set; } = null!;
    public IReadOnlyCollection<QueuePerformanceSampleSnapshot> RetentionHistory { get; set; } = Array.Empty<QueuePerformanceSampleSnapshot>();
    /// <summary>
    /// The performance and retention histories each have their own bucket size and start/end
    /// window, so the two series can cover different spans.
    /// </summary>
    public double PerformanceBucketSeconds { get; set; }
    public double RetentionBucketSeconds { get; set; }
    public DateTimeOffset WindowStartUtc { get; set; }
    public DateTimeOffset WindowEndUtc { get; set; }
    public DateTimeOffset RetentionStartUtc { get; set; }
    public DateTimeOffset RetentionEndUtc { get; set; }
    public bool IsLive { get; set; }
    public IReadOnlyCollection<string> AvailableHosts { get; set; } = Array.Empty<string>();
    /// <summary>
    /// SelectedHost and SelectedInstanceId are nullable, so a snapshot may have no host or process
    /// chosen; ProcessSelectionRequired is a separate flag.
    /// </summary>
    public string? SelectedHost { get; set; }
    public string? SelectedInstanceId { get; set; }
    public IReadOnlyCollection<StatisticsProcessOptionSnapshot> AvailableProcesses { get; set; } = Array.Empty<StatisticsProcessOptionSnapshot>();
    public bool ProcessSelectionRequired { get; set; }
}

/// <summary>
/// One process offered for selection, keyed by InstanceId along with its host, process id, first
/// and last sample times, and whether it is the current one.
/// </summary>
public sealed class StatisticsProcessOptionSnapshot
{
    public string InstanceId { get; set; } = null!;
    public string HostName { get; set; } = null!;
    public int ProcessId { get; set; }
    public DateTimeOffset FirstSampledAtUtc { get; set; }
    public DateTimeOffset LastSampledAtUtc { get; set; }
    public bool IsCurrent { get; set; }
}

/// <summary>
/// One sample from a process instance at SampledAtUtc. Working set and CPU are nullable while every
/// waiting, active, completed and failed count is a plain int that defaults to zero.
/// </summary>
public sealed class QueuePerformanceSampleSnapshot
{
    public string InstanceId { get; set; } = null!;
    public string HostName { get; set; } = null!;
    public int ProcessId { get; set; }
    public DateTimeOffset SampledAtUtc { get; set; }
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

/// <summary>
/// Counts for one queue type alongside its worker limit and capacity.
/// </summary>
public sealed class QueueSummarySnapshot
{
    public string QueueType { get; set; } = null!;
    public int Waiting { get; set; }
    public int Active { get; set; }
    public int MaximumParallelWorkers { get; set; }
    public int Capacity { get; set; }
    public int Completed { get; set; }
    public int Failed { get; set; }
}

/// <summary>
/// Telemetry for one process, where CpuStatus is a string kept next to the nullable CpuPercent and
/// total memory may be absent.
/// </summary>
public sealed class ProcessTelemetrySnapshot
{
    public string HostName { get; set; } = null!;
    public int ProcessId { get; set; }
    public long? WorkingSetBytes { get; set; }
    public long? TotalAvailableMemoryBytes { get; set; }
    public double? CpuPercent { get; set; }
    public string? CpuStatus { get; set; }
    public DateTimeOffset SampledAtUtc { get; set; }
}
