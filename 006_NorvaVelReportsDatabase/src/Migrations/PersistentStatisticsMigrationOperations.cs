using System;
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Migrations;

#nullable disable

namespace NorvaVel.Reports.Database.Migrations {
    /// <summary>
    /// These are the schema steps for the statistics tables, kept apart so a migration class can
    /// call Up and Down.
    /// </summary>
    public static class PersistentStatisticsMigrationOperations {
        public static void Up(MigrationBuilder migrationBuilder) {
            // Process samples are keyed by a 36-character string Id, not by an identity column.
            // InstanceId, HostName and SampledAtUtc are required, so every sample can be placed by
            // process and time. WorkingSetBytes and CpuPercent may be null when no value was
            // measured. No column names a type: each provider maps the CLR type and length to its
            // own (varchar(36) and datetime(6) on MySQL, nvarchar(36) and datetime2 on SQL Server).
            _ = migrationBuilder.CreateTable(
                name: "StatisticsProcessSamples",
                columns: table => new
                {
                    Id = table.Column<string>(maxLength: 36, nullable: false),
                    InstanceId = table.Column<string>(maxLength: 36, nullable: false),
                    HostName = table.Column<string>(maxLength: 250, nullable: false),
                    ProcessId = table.Column<int>(nullable: false),
                    SampledAtUtc = table.Column<DateTime>(nullable: false),
                    WorkingSetBytes = table.Column<long>(nullable: true),
                    CpuPercent = table.Column<double>(nullable: true),
                    InMemoryWaiting = table.Column<int>(nullable: false),
                    InMemoryActive = table.Column<int>(nullable: false),
                    SchedulerWaiting = table.Column<int>(nullable: false),
                    SchedulerActive = table.Column<int>(nullable: false),
                    InteractiveActive = table.Column<int>(nullable: false),
                    QueueDownloadCompleted = table.Column<int>(nullable: false),
                    InteractiveCompleted = table.Column<int>(nullable: false),
                    SchedulerCompleted = table.Column<int>(nullable: false),
                    Failed = table.Column<int>(nullable: false),
                    QueueDownloadFailed = table.Column<int>(nullable: false),
                    InteractiveFailed = table.Column<int>(nullable: false),
                    SchedulerFailed = table.Column<int>(nullable: false)
                },
                constraints: table => {
                    _ = table.PrimaryKey(name: "PK_StatisticsProcessSamples", x => x.Id);
                });

            // Report runs have no foreign key to the sample table or to scheduled reports. Rows
            // can outlive the report they describe, and the two tables can be dropped in either
            // order. Only Status, SubmittedAtUtc and LastUpdatedAtUtc are required besides the ids
            // and host. The start and finish columns stay null for runs that never started or
            // finished.
            _ = migrationBuilder.CreateTable(
                name: "StatisticsReportActivities",
                columns: table => new
                {
                    Id = table.Column<string>(maxLength: 36, nullable: false),
                    InstanceId = table.Column<string>(maxLength: 36, nullable: false),
                    HostName = table.Column<string>(maxLength: 250, nullable: false),
                    ProcessId = table.Column<int>(nullable: true),
                    ReportName = table.Column<string>(maxLength: 250, nullable: true),
                    ReportDescription = table.Column<string>(maxLength: 500, nullable: true),
                    ConnectionName = table.Column<string>(maxLength: 250, nullable: true),
                    UserId = table.Column<string>(maxLength: 450, nullable: true),
                    UserName = table.Column<string>(maxLength: 450, nullable: true),
                    QueueType = table.Column<string>(maxLength: 50, nullable: true),
                    Action = table.Column<string>(maxLength: 50, nullable: true),
                    Status = table.Column<string>(maxLength: 25, nullable: false),
                    SubmittedAtUtc = table.Column<DateTime>(nullable: false),
                    StartedAtUtc = table.Column<DateTime>(nullable: true),
                    FinishedAtUtc = table.Column<DateTime>(nullable: true),
                    LastUpdatedAtUtc = table.Column<DateTime>(nullable: false),
                    MaximumWorkingSetBytes = table.Column<long>(nullable: true),
                    MaximumCpuPercent = table.Column<double>(nullable: true)
                },
                constraints: table => {
                    _ = table.PrimaryKey(name: "PK_StatisticsReportActivities", x => x.Id);
                });

            // This index supports per-host time-range lookups of samples. The leading HostName
            // column lets it serve host-only filters too.
            _ = migrationBuilder.CreateIndex(
                name: "IX_StatisticsProcessSamples_HostName_SampledAtUtc",
                table: "StatisticsProcessSamples",
                columns: ["HostName", "SampledAtUtc"]);

            // Only one sample may exist per process instance and timestamp. A second insert with
            // the same InstanceId and SampledAtUtc fails, so callers must not write twice for one
            // sampling tick. On MySQL the datetime(6) column keeps microseconds, so two samples
            // count as duplicates only when they match to the microsecond.
            _ = migrationBuilder.CreateIndex(
                name: "IX_StatisticsProcessSamples_InstanceId_SampledAtUtc",
                table: "StatisticsProcessSamples",
                columns: ["InstanceId", "SampledAtUtc"],
                unique: true);

            // This index serves time-range queries across all hosts, such as listing or purging by
            // age, which the composite indexes cannot serve.
            _ = migrationBuilder.CreateIndex(
                name: "IX_StatisticsProcessSamples_SampledAtUtc",
                table: "StatisticsProcessSamples",
                column: "SampledAtUtc");

            // Runs that have not finished have a null FinishedAtUtc. Range queries on finish time
            // therefore leave them out on their own.
            _ = migrationBuilder.CreateIndex(
                name: "IX_StatisticsReportActivities_FinishedAtUtc",
                table: "StatisticsReportActivities",
                column: "FinishedAtUtc");

            _ = migrationBuilder.CreateIndex(
                name: "IX_StatisticsReportActivities_HostName_FinishedAtUtc",
                table: "StatisticsReportActivities",
                columns: ["HostName", "FinishedAtUtc"]);

            // Submission time is always set, so this index covers every run, including those still
            // queued.
            _ = migrationBuilder.CreateIndex(
                name: "IX_StatisticsReportActivities_HostName_SubmittedAtUtc",
                table: "StatisticsReportActivities",
                columns: ["HostName", "SubmittedAtUtc"]);

            _ = migrationBuilder.CreateIndex(
                name: "IX_StatisticsReportActivities_SubmittedAtUtc",
                table: "StatisticsReportActivities",
                column: "SubmittedAtUtc");
        }

        /// <summary>
        /// The indexes are removed together with their tables, so they need no separate drop steps.
        /// Running this removes all stored statistics for good.
        /// </summary>
        public static void Down(MigrationBuilder migrationBuilder) {
            migrationBuilder.DropTable(
                name: "StatisticsReportActivities");

            migrationBuilder.DropTable(
                name: "StatisticsProcessSamples");
        }
    }
}
