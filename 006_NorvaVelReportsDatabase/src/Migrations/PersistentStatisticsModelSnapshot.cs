/*
 * Maps the two statistics entities onto their tables with the EF Core fluent API. Configure takes
 * a ModelBuilder and, for each entity, sets table name, key, string lengths, required columns and
 * indexes. The mapping applies only if Configure runs on the ModelBuilder while the model is being
 * built. The table name StatisticsReportActivities set here is the one the result-size migration
 * alters, so the two must stay in step.
 */
using NorvaVel.Reports.Database.Entities;
using Microsoft.EntityFrameworkCore;

namespace NorvaVel.Reports.Database.Migrations;

public static class PersistentStatisticsModelSnapshot
{
    public static void Configure(ModelBuilder modelBuilder)
    {
        modelBuilder.Entity<StatisticsProcessSample>(entity =>
        {
            entity.ToTable("StatisticsProcessSamples");
            // A string key of at most 36 characters, the length of a GUID in its hyphenated text
            // form.
            entity.HasKey(sample => sample.Id);
            entity.Property(sample => sample.Id)
                .HasMaxLength(36);
            // IsRequired makes the column non-null, so a sample saved without InstanceId or
            // HostName is rejected by the database.
            entity.Property(sample => sample.InstanceId)
                .HasMaxLength(36)
                .IsRequired();
            entity.Property(sample => sample.HostName)
                .HasMaxLength(250)
                .IsRequired();
            // These value-type and nullable properties are mapped by convention anyway; these
            // calls add no constraints.
            entity.Property(sample => sample.ProcessId);
            entity.Property(sample => sample.SampledAtUtc);
            entity.Property(sample => sample.WorkingSetBytes);
            entity.Property(sample => sample.CpuPercent);
            entity.Property(sample => sample.InMemoryWaiting);
            entity.Property(sample => sample.InMemoryActive);
            entity.Property(sample => sample.SchedulerWaiting);
            entity.Property(sample => sample.SchedulerActive);
            entity.Property(sample => sample.InteractiveActive);
            entity.Property(sample => sample.QueueDownloadCompleted);
            entity.Property(sample => sample.InteractiveCompleted);
            entity.Property(sample => sample.SchedulerCompleted);
            entity.Property(sample => sample.Failed);
            entity.Property(sample => sample.QueueDownloadFailed);
            entity.Property(sample => sample.InteractiveFailed);
            entity.Property(sample => sample.SchedulerFailed);
            // Unique, so there is at most one sample per instance per timestamp; a second row with
            // the same InstanceId and SampledAtUtc fails on save.
            entity.HasIndex(sample => new
                {
                    sample.InstanceId,
                    sample.SampledAtUtc
                })
                .IsUnique();
            // Non-unique indexes on host plus time and on time alone serve lookups that filter or
            // sort by those columns.
            entity.HasIndex(sample => new
            {
                sample.HostName,
                sample.SampledAtUtc
            });
            entity.HasIndex(sample => sample.SampledAtUtc);
        });

        modelBuilder.Entity<StatisticsReportActivity>(entity =>
        {
            entity.ToTable("StatisticsReportActivities");
            entity.HasKey(activity => activity.Id);
            entity.Property(activity => activity.Id)
                .HasMaxLength(36);
            entity.Property(activity => activity.InstanceId)
                .HasMaxLength(36)
                .IsRequired();
            entity.Property(activity => activity.HostName)
                .HasMaxLength(250)
                .IsRequired();
            entity.Property(activity => activity.ProcessId);
            // These limits set the column sizes: names 250, description 500, user id and user name
            // 450, queue type and action 50, status 25.
            entity.Property(activity => activity.ReportName)
                .HasMaxLength(250);
            entity.Property(activity => activity.ReportDescription)
                .HasMaxLength(500);
            entity.Property(activity => activity.ConnectionName)
                .HasMaxLength(250);
            entity.Property(activity => activity.UserId)
                .HasMaxLength(450);
            entity.Property(activity => activity.UserName)
                .HasMaxLength(450);
            entity.Property(activity => activity.QueueType)
                .HasMaxLength(50);
            entity.Property(activity => activity.Action)
                .HasMaxLength(50);
            // Apart from the key, InstanceId and HostName, Status is the only required text
            // column.
            entity.Property(activity => activity.Status)
                .HasMaxLength(25)
                .IsRequired();
            entity.Property(activity => activity.SubmittedAtUtc);
            entity.Property(activity => activity.StartedAtUtc);
            entity.Property(activity => activity.FinishedAtUtc);
            entity.Property(activity => activity.LastUpdatedAtUtc);
            entity.Property(activity => activity.MaximumWorkingSetBytes);
            entity.Property(activity => activity.MaximumCpuPercent);
            entity.Property(activity => activity.ResultDataBytes);
            // Indexes pair HostName with FinishedAtUtc and with SubmittedAtUtc, and each time is
            // indexed on its own, for host and time-range queries over activities.
            entity.HasIndex(activity => new
            {
                activity.HostName,
                activity.FinishedAtUtc
            });
            entity.HasIndex(activity => new
            {
                activity.HostName,
                activity.SubmittedAtUtc
            });
            entity.HasIndex(activity => activity.FinishedAtUtc);
            entity.HasIndex(activity => activity.SubmittedAtUtc);
        });
    }
}
