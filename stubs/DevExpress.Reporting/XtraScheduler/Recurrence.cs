// Stand-in for DevExpress XtraScheduler (no registry serves it): recurrence info and its occurrences, expanded
// through Ical.Net. Times are taken as they are (floating, no time zone); an all-day pattern recurs on dates.
using Ical.Net;
using Ical.Net.CalendarComponents;
using Ical.Net.DataTypes;
using Ical.Net.Evaluation;

namespace DevExpress.XtraScheduler;

public enum RecurrenceType
{
    Daily,
    Weekly,
    Monthly,
    Yearly,
    Hourly,
    Minutely
}

[Flags]
public enum WeekDays
{
    Sunday = 1,
    Monday = 2,
    Tuesday = 4,
    Wednesday = 8,
    Thursday = 16,
    Friday = 32,
    Saturday = 64,
    EveryDay = 127
}

public enum WeekOfMonth
{
    None
}

public enum RecurrenceRange
{
    NoEndDate,
    OccurrenceCount,
    EndByDate
}

public enum AppointmentType
{
    Pattern
}

public interface IIdProvider
{
    void SetId(object id);
}

public class Appointment : IIdProvider
{
    public object Id { get; private set; }
    public bool AllDay { get; set; }
    public DateTime Start { get; set; }
    public DateTime End { get; set; }

    void IIdProvider.SetId(object id) => Id = id;
}

public class AppointmentBaseCollection : List<Appointment> { }

public class TimeInterval
{
    public TimeInterval(DateTime start, DateTime end)
    {
        Start = start;
        End = end;
    }

    public DateTime Start { get; }
    public DateTime End { get; }
}

/// <summary>
/// Type with Periodicity (every n periods); WeekDays (for a monthly pattern, EveryDay means none); DayNumber and
/// Month (0 = none); Range with OccurrenceCount or End; Start of the first occurrence.
/// </summary>
public class RecurrenceInfo
{
    public RecurrenceType Type { get; set; }
    public WeekOfMonth WeekOfMonth { get; set; }
    public RecurrenceRange Range { get; set; }
    public WeekDays WeekDays { get; set; }
    public int Periodicity { get; set; } = 1;
    public int OccurrenceCount { get; set; }
    public int DayNumber { get; set; }
    public int Month { get; set; }
    public DateTime Start { get; set; }
    public DateTime End { get; set; }
    public bool AllDay { get; set; }
}

public class OccurrenceCalculator
{
    private readonly RecurrenceInfo info;

    private OccurrenceCalculator(RecurrenceInfo info) => this.info = info;

    public static OccurrenceCalculator CreateInstance(RecurrenceInfo info) => new OccurrenceCalculator(info);

    /// <summary>The occurrences of the pattern that start inside the interval (both ends included), each lasting as long as the appointment.</summary>
    public AppointmentBaseCollection CalcOccurrences(TimeInterval interval, Appointment pattern)
    {
        RecurrencePattern rule = new RecurrencePattern(Enum.Parse<FrequencyType>(info.Type.ToString()), Math.Max(1, info.Periodicity));
        if (info.WeekDays != 0 && !(info.Type == RecurrenceType.Monthly && info.WeekDays == WeekDays.EveryDay))
        { rule.ByDay.AddRange(Enumerable.Range(0, 7).Where(d => info.WeekDays.HasFlag((WeekDays)(1 << d))).Select(d => new WeekDay((DayOfWeek)d))); }
        if (info.DayNumber > 0)
        { rule.ByMonthDay.Add(info.DayNumber); }
        if (info.Month > 0)
        { rule.ByMonth.Add(info.Month); }
        if (info.Range == RecurrenceRange.OccurrenceCount)
        { rule.Count = info.OccurrenceCount; }
        if (info.Range == RecurrenceRange.EndByDate)
        { rule.Until = Floating(info.End); }

        CalendarEvent calendarEvent = new CalendarEvent { DtStart = Floating(info.Start) };
        calendarEvent.RecurrenceRules.Add(rule);
        TimeSpan duration = pattern.End > pattern.Start ? pattern.End - pattern.Start : TimeSpan.Zero;
        AppointmentBaseCollection occurrences = new AppointmentBaseCollection();
        EvaluationOptions options = new EvaluationOptions { MaxUnmatchedIncrementsLimit = 1000 };
        foreach (Occurrence occurrence in calendarEvent.GetOccurrences(Floating(interval.Start), options))
        {
            DateTime start = occurrence.Period.StartTime.Value;
            if (start > interval.End)
            { break; }
            if (start >= interval.Start)
            { occurrences.Add(new Appointment { AllDay = pattern.AllDay, Start = start, End = start + duration }); }
        }
        return occurrences;
    }

    private CalDateTime Floating(DateTime value) => info.AllDay ? new CalDateTime(DateOnly.FromDateTime(value)) : new CalDateTime(DateTime.SpecifyKind(value, DateTimeKind.Unspecified), true);
}
