/*
 * String constants naming four report queue kinds, each equal to its own field name.
 */
namespace NorvaVel.Reports.Core.Models;

public static class ReportQueueTypes
{
    public const string InMemory = "InMemory";
    public const string Interactive = "Interactive";
    public const string Scheduler = "Scheduler";
    public const string CompletedReport = "CompletedReport";
}
