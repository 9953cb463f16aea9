/*
 * Counts three Unicode space characters in outgoing SQL, U+00A0 no-break space, U+202F narrow
 * no-break space and U+2007 figure space. When any are present it writes one info entry with log
 * id 486. The query is only read, never changed, and a null query logs nothing.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using Microsoft.Extensions.Logging;

namespace NorvaVel.Reports.Services
{
    public static class QueryCharacterDiagnostics
    {
        public const int NonbreakingSpaceLogId = 486;

        public static void LogIfPresent(ILogger logger, string query, int connectionId, string userId = null, string viewId = null)
        {
            // Slots 0, 1 and 2 line up with the labels array below, so the two must stay in the
            // same order.
            var counts = new int[3];
            var text = query ?? string.Empty;

            for (var i = 0; i < text.Length; i++)
            {
                switch (text[i])
                {
                    case '\u00A0':
                        counts[0]++;
                        break;
                    case '\u202F':
                        counts[1]++;
                        break;
                    case '\u2007':
                        counts[2]++;
                        break;
                }
            }

            var found = new List<string>();
            var labels = new string[] { "U+00A0", "U+202F", "U+2007" };
            for (var i = 0; i < counts.Length; i++)
            {
                if (counts[i] > 0)
                {
                    // Only characters that actually occur are listed; two U+00A0 and one U+2007
                    // give "U+00A0=2, U+2007=1".
                    found.Add(labels[i] + "=" + counts[i].ToString(CultureInfo.InvariantCulture));
                }
            }

            if (found.Count == 0)
            {
                return;
            }

            try
            {
                LoggingExtension.LogApplication(
                    logger,
                    "Outgoing SQL contains nonbreaking space characters (" + string.Join(", ", found) + "); characters are preserved.",
                    "Executions",
                    "Info",
                    userId,
                    connectionId,
                    viewId,
                    NonbreakingSpaceLogId);
            }
            catch (Exception)
            {
                // Diagnostic logging must never alter query execution behavior.
            }
        }
    }
}
