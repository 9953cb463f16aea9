/*
 * Tags log text with the schedule currently running, by prefixing it with a marker that holds the
 * Base64 of the UTF-8 schedule subject, and reads that marker back. BeginScope stores the cleaned
 * subject in an AsyncLocal, so it flows with the async call chain and does not leak to other
 * concurrent flows. The returned scope restores the previous subject, so nested scopes must be
 * disposed in reverse order. The logging extensions call ApplyCurrentScheduleToText, and
 * TryReadScheduledText, ReadScheduleSubject and StripScheduleMarker split marked text back into
 * subject and message.
 */
using System;
using System.Text;
using System.Threading;

public static class ScheduleAttribution
{
    private const int MaxScheduleSubjectLength = 250;
    private const string MarkerPrefix = "[[WR-SCHEDULE:";
    private const string MarkerSuffix = "]]";

    private static readonly AsyncLocal<string> CurrentScheduleSubject = new AsyncLocal<string>();

    public static IDisposable BeginScope(string scheduleSubject)
    {
        string previousSubject = CurrentScheduleSubject.Value;
        // A blank subject is stored as null, so text logged inside that scope gets no marker.
        CurrentScheduleSubject.Value = CleanScheduleSubject(scheduleSubject);
        return new ScheduleScope(previousSubject);
    }

    public static string ApplyCurrentScheduleToText(string text)
    {
        return ApplyScheduleToText(CurrentScheduleSubject.Value, text);
    }

    public static string ApplyScheduleToText(string scheduleSubject, string text)
    {
        string marker = FormatMarker(scheduleSubject);
        // Already-marked text is returned unchanged, so applying the marker twice never stacks two
        // prefixes.
        if (string.IsNullOrEmpty(marker) || StartsWithMarker(text)) return text;
        if (!string.IsNullOrEmpty(text)) return marker + " " + text;
        return marker;
    }

    public static string FormatCurrentMarker()
    {
        return FormatMarker(CurrentScheduleSubject.Value);
    }

    public static string FormatMarker(string scheduleSubject)
    {
        string value = CleanScheduleSubject(scheduleSubject);
        if (string.IsNullOrEmpty(value)) return null;
        // The Base64 alphabet has no ']', so the first "]]" after the prefix always ends the
        // payload.
        var encoded = Convert.ToBase64String(Encoding.UTF8.GetBytes(value));
        return MarkerPrefix + encoded + MarkerSuffix;
    }

    public static string ReadScheduleSubject(string text)
    {
        string subject;
        string cleanText;
        return TryReadScheduledText(text, out subject, out cleanText) ? subject : null;
    }

    public static string StripScheduleMarker(string text)
    {
        string subject;
        string cleanText;
        return TryReadScheduledText(text, out subject, out cleanText) ? cleanText : text;
    }

    public static bool TryReadScheduledText(string text, out string scheduleSubject, out string cleanText)
    {
        scheduleSubject = null;
        cleanText = text;
        if (!StartsWithMarker(text)) return false;

        int end = text.IndexOf(MarkerSuffix, MarkerPrefix.Length, StringComparison.Ordinal);
        if (end < 0) return false;

        string encoded = text.Substring(MarkerPrefix.Length, end - MarkerPrefix.Length);
        try
        {
            byte[] bytes = Convert.FromBase64String(encoded);
            scheduleSubject = CleanScheduleSubject(Encoding.UTF8.GetString(bytes));
        }
        catch (FormatException)
        {
            return false;
        }

        // An empty payload, as in "[[WR-SCHEDULE:]]", decodes to no bytes and cleans to null, so
        // the text is reported as unmarked.
        if (string.IsNullOrEmpty(scheduleSubject)) return false;

        int cleanStart = end + MarkerSuffix.Length;
        // Whitespace after the marker is dropped. "[[WR-SCHEDULE:…]]  done" yields "done", and a
        // bare marker yields an empty string.
        cleanText = cleanStart < text.Length ? text.Substring(cleanStart).TrimStart() : string.Empty;
        return true;
    }

    private static bool StartsWithMarker(string text)
    {
        return !string.IsNullOrEmpty(text) && text.StartsWith(MarkerPrefix, StringComparison.Ordinal);
    }

    private static string CleanScheduleSubject(string scheduleSubject)
    {
        if (string.IsNullOrWhiteSpace(scheduleSubject)) return null;

        // Line breaks become spaces and '|' becomes '/'. For example, "a|b\nc" becomes "a/b c",
        // which keeps the subject on one line.
        string cleaned = scheduleSubject
            .Replace("\r\n", " ")
            .Replace("\r", " ")
            .Replace("\n", " ")
            .Replace("|", "/")
            .Trim();

        // The subject is cut to 250 characters after trimming, on both write and read.
        if (cleaned.Length > MaxScheduleSubjectLength) cleaned = cleaned.Substring(0, MaxScheduleSubjectLength);
        return cleaned;
    }

    private sealed class ScheduleScope : IDisposable
    {
        private readonly string previousSubject;
        private bool disposed;

        public ScheduleScope(string previousSubject)
        {
            this.previousSubject = previousSubject;
        }

        public void Dispose()
        {
            // A second Dispose does nothing, so a later scope's subject is not overwritten by a
            // repeat call.
            if (disposed) return;
            CurrentScheduleSubject.Value = previousSubject;
            disposed = true;
        }
    }
}
