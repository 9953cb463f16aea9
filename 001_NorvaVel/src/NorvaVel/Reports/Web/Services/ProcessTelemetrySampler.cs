/*
 * Samples the current process's working set, the runtime's available memory figure and process CPU
 * usage, and caches one snapshot for the dashboard polling interval. GetSnapshot takes a lock and
 * returns a copy of the cache while it is younger than that interval; otherwise it calls Sample
 * and caches the result. Sample keeps the last processor time and timestamp as a baseline, so CPU
 * percent is a delta between two consecutive samples. Each reading has its own try block, so one
 * failing reading leaves the others in the snapshot. The public constructor reads the interval
 * live from an options monitor, and the internal one reads it from a fixed options value.
 */
using NorvaVel.Reports.Core.Models.Options;
using Microsoft.Extensions.Options;
using System.Diagnostics;

namespace NorvaVel.Reports.Web.Services;

public sealed class ProcessTelemetrySampler : IDisposable {
    private readonly TimeProvider timeProvider;
    private readonly IOptionsMonitor<ReportsConfigurationOptions>? options;
    private readonly ReportsConfigurationOptions? fixedOptions;
    private Process? process;
    /// <summary>
    /// CPU baseline shared across samples: both stay null until the first successful read and are
    /// reset after a failure, so the next sample only rebuilds the baseline.
    /// </summary>
    private DateTimeOffset? previousCpuSampledAtUtc;
    private TimeSpan? previousProcessorTime;
    /// <summary>
    /// Guarded by syncRoot; callers only ever receive copies, so they cannot change the cached
    /// values.
    /// </summary>
    private ProcessTelemetrySnapshot? cachedSnapshot;
    private readonly object syncRoot = new();

    public ProcessTelemetrySampler(
        TimeProvider timeProvider,
        IOptionsMonitor<ReportsConfigurationOptions> options) {
        this.timeProvider = timeProvider;
        this.options = options;
        try {
            process = Process.GetCurrentProcess();
        } catch {
            process = null;
        }
    }

    internal ProcessTelemetrySampler(
        TimeProvider timeProvider,
        IOptions<ReportsConfigurationOptions>? options = null) {
        this.timeProvider = timeProvider;
        fixedOptions = options?.Value;
        try {
            process = Process.GetCurrentProcess();
        } catch {
            process = null;
        }
    }

    /// <summary>
    /// The age check uses the current interval, so a shorter configured interval expires an older
    /// cache on the next call.
    /// </summary>
    public ProcessTelemetrySnapshot GetSnapshot() {
        lock (syncRoot) {
            var now = timeProvider.GetUtcNow();
            if (cachedSnapshot is not null
                && now - cachedSnapshot.SampledAtUtc < GetSamplingInterval()) {
                return Clone(cachedSnapshot);
            }

            cachedSnapshot = Sample(now);
            return Clone(cachedSnapshot);
        }
    }

    public void Dispose() => process?.Dispose();

    /// <summary>
    /// The live monitor value wins, then the fixed options, then the default, and the result is
    /// passed through the shared normalizer before it becomes a TimeSpan.
    /// </summary>
    private TimeSpan GetSamplingInterval() {
        int seconds = options?.CurrentValue?.QueueDashboardPollingSeconds
            ?? fixedOptions?.QueueDashboardPollingSeconds
            ?? ReportsConfigurationOptions.DefaultQueueDashboardPollingSeconds;
        return TimeSpan.FromSeconds(ReportsConfigurationOptions.NormalizeQueueDashboardPollingSeconds(seconds));
    }

    /// <summary>
    /// The CPU time used is divided by wall time and by the processor count. For example, 500 ms of
    /// CPU over 1000 ms on 4 processors gives 500/1000/4*100 = 12.5%. It returns null for
    /// non-positive elapsed time or processor count, or when processor time goes backwards, and
    /// caps the result at 100.
    /// </summary>
    internal static double? CalculateCpuPercent(
        TimeSpan previousProcessorTime,
        TimeSpan currentProcessorTime,
        TimeSpan elapsed,
        int processorCount) {
        if (elapsed <= TimeSpan.Zero || processorCount <= 0
            || currentProcessorTime < previousProcessorTime) return null;

        double cpu = (currentProcessorTime - previousProcessorTime).TotalMilliseconds
            / elapsed.TotalMilliseconds / processorCount * 100;
        return double.IsNaN(cpu) || double.IsInfinity(cpu) || cpu < 0
            ? null : Math.Min(100, cpu);
    }

    private ProcessTelemetrySnapshot Sample(DateTimeOffset now) {
        long? workingSetBytes = default;
        long? totalAvailableMemoryBytes = default;
        double? cpuPercent = default;
        // The status stays Collecting on the first sample because no baseline exists yet to
        // compare against.
        var cpuStatus = process is null ? "Unavailable" : "Collecting";

        try {
            if (process is not null) {
                process.Refresh();
                workingSetBytes = process.WorkingSet64;
            }
        } catch {
            // Telemetry is best-effort and must not interfere with report execution.
        }

        try {
            long available = GC.GetGCMemoryInfo().TotalAvailableMemoryBytes;
            // Zero, negative and long.MaxValue readings are treated as "no figure" rather than
            // being reported.
            totalAvailableMemoryBytes = available is > 0 and < long.MaxValue ? available : null;
        } catch {
            // Host memory detection is unavailable on some platforms/runtimes.
        }

        try {
            // Throwing here routes a missing process into the catch path, which marks the CPU
            // unavailable and clears the baseline.
            if (process is null) throw new PlatformNotSupportedException();
            var currentProcessorTime = process.TotalProcessorTime;
            if (previousCpuSampledAtUtc.HasValue && previousProcessorTime.HasValue) {
                cpuPercent = CalculateCpuPercent(
                    previousProcessorTime.Value,
                    currentProcessorTime,
                    now - previousCpuSampledAtUtc.Value,
                    Environment.ProcessorCount);
                cpuStatus = cpuPercent.HasValue ? "Available" : "Unavailable";
            }

            // The baseline moves forward on every successful read, so the next delta covers only
            // the time since this sample.
            previousCpuSampledAtUtc = now;
            previousProcessorTime = currentProcessorTime;
        } catch {
            cpuStatus = "Unavailable";
            previousCpuSampledAtUtc = default;
            previousProcessorTime = default;
        }

        return new ProcessTelemetrySnapshot {
            HostName = Environment.MachineName,
            ProcessId = Environment.ProcessId,
            WorkingSetBytes = workingSetBytes,
            TotalAvailableMemoryBytes = totalAvailableMemoryBytes,
            CpuPercent = cpuPercent,
            CpuStatus = cpuStatus,
            SampledAtUtc = now
        };
    }

    private static ProcessTelemetrySnapshot Clone(ProcessTelemetrySnapshot snapshot) => new() {
        HostName = snapshot.HostName,
        ProcessId = snapshot.ProcessId,
        WorkingSetBytes = snapshot.WorkingSetBytes,
        TotalAvailableMemoryBytes = snapshot.TotalAvailableMemoryBytes,
        CpuPercent = snapshot.CpuPercent,
        CpuStatus = snapshot.CpuStatus,
        SampledAtUtc = snapshot.SampledAtUtc
    };
}
