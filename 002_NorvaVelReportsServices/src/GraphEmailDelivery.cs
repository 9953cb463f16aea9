namespace NorvaVel.Reports.Services
{
    /// <summary>
    /// Microsoft Graph delivery. Only the request id cleaning EmailSender logs with is here; the
    /// delivery itself (IGraphEmailDelivery) comes with issue 15.
    /// </summary>
    public partial class GraphEmailDelivery
    {
        /// <summary>
        /// Letters, digits and dashes of the id, at most 64, so a response header cannot forge or
        /// split a log line; "unknown" when none is left.
        /// </summary>
        public static string SafeRequestId(string requestId)
        {
            var safe = new string((requestId ?? string.Empty).Where(c => char.IsAsciiLetterOrDigit(c) || c == '-').Take(64).ToArray());
            return safe.Length == 0 ? "unknown" : safe;
        }
    }
}
