/*
 * Turns @-prefixed tokens in report text, such as relative dates and user, machine or host
 * details, into literal values. ReservedWordsList holds the recognised tokens as regular
 * expressions. GetStringDateTimeFromReservedWords runs them over a string in list order and hands
 * each match to NonRangeReservedWords. That method picks a branch by the pattern's length, then
 * one character of it, then an exact comparison, computes the value and replaces the matched text.
 * Dates are written as quoted yyyy-MM-dd text and, unless DoNotSetValue is set, also stored in the
 * given Parameter. The host, connection and report names come from thread-static properties that
 * the constructor sets, so on a thread a constructor call has to come before the tokens that read
 * them; the static helpers compute year, month and Sunday-to-Saturday week bounds, and the
 * branches call some of them.
 */
using System;
using System.Collections.Generic;
using System.Text.RegularExpressions;
using Microsoft.AspNetCore.Identity;
using Microsoft.VisualBasic;
using static Microsoft.VisualBasic.DateAndTime;

namespace NorvaVel.Reports.Core.Models
{
    public class ReservedWords
    {

        /// <summary>
        /// The host, connection and report names go into thread-static properties, so a new
        /// instance sets them for the calls its own thread makes next, and one built with no
        /// arguments sets them back to null on that thread only.
        /// </summary>
        public ReservedWords(string HostN = null, string connectionProfileName = null, string reportName = null)
        {
            // Each entry is both a regular expression used for searching and the exact key
            // NonRangeReservedWords compares against. Changing one means changing the matching
            // string literal there and, if its length or key character moves, the length and index
            // switches that lead to it. Each "[0-9]?" allows one optional digit, so four of them
            // accept 0 to 4 digits. With no digits the token still matches, but its branch then
            // converts an empty or sign-only string, which Convert.ToInt32 rejects with a
            // FormatException.
            ReservedWordsList = new List<string>() {
                "@LASTDAY[0-9]?[0-9]?[0-9]?[0-9]?MONTHSAGO",
                "@LASTDAY[0-9]?[0-9]?[0-9]?[0-9]?MONTHSOUT",
                "@[0-9]?[0-9]?DAY[0-9]?[0-9]?[0-9]?[0-9]?MONTHSAGO",
                "@[0-9]?[0-9]?DAY[0-9]?[0-9]?[0-9]?[0-9]?MONTHSOUT",
                "@[0-9]?[0-9]?[0-9]?[0-9]?[0-9]?[0-9]?DAYSAGO",
                "@[0-9]?[0-9]?[0-9]?[0-9]?[0-9]?[0-9]?DAYSOUT",
                "@TODAY[0-9]?[0-9]?[0-9]?[0-9]?[0-9]?[0-9]?YEARSAGO",
                "@TODAY[0-9]?[0-9]?[0-9]?[0-9]?[0-9]?[0-9]?YEARSOUT",
                "@[0-9]?[0-9]?QUARTER[0-9]?[0-9]?[0-9]?[0-9]?YEARSAGOSTARTDATE",
                "@[0-9]?[0-9]?QUARTER[0-9]?[0-9]?[0-9]?[0-9]?YEARSAGOENDDATE",
                "@[0-9]?[0-9]?QUARTER[0-9]?[0-9]?[0-9]?[0-9]?YEARSOUTSTARTDATE",
                "@[0-9]?[0-9]?QUARTER[0-9]?[0-9]?[0-9]?[0-9]?YEARSOUTENDDATE",
                "@[0-9]?[0-9]?[0-9]?[0-9]?[0-9]?[0-9]?YEARSAGOSTARTDATE",
                "@[0-9]?[0-9]?[0-9]?[0-9]?[0-9]?[0-9]?YEARSAGOENDDATE",
                "@[0-9]?[0-9]?[0-9]?[0-9]?[0-9]?[0-9]?YEARSOUTSTARTDATE",
                "@[0-9]?[0-9]?[0-9]?[0-9]?[0-9]?[0-9]?YEARSOUTENDDATE",
                "@[0-9]?[0-9]?[0-9]?[0-9]?[0-9]?[0-9]?MONTHSAGOSTARTDATE",
                "@[0-9]?[0-9]?[0-9]?[0-9]?[0-9]?[0-9]?MONTHSAGOENDDATE",
                "@[0-9]?[0-9]?[0-9]?[0-9]?[0-9]?[0-9]?MONTHSOUTSTARTDATE",
                "@[0-9]?[0-9]?[0-9]?[0-9]?[0-9]?[0-9]?MONTHSOUTENDDATE",
                "@[0-9]?[0-9]?[0-9]?[0-9]?[0-9]?[0-9]?WEEKSAGOSTARTDATE",
                "@[0-9]?[0-9]?[0-9]?[0-9]?[0-9]?[0-9]?WEEKSAGOENDDATE",
                "@[0-9]?[0-9]?[0-9]?[0-9]?[0-9]?[0-9]?WEEKSOUTSTARTDATE",
                "@[0-9]?[0-9]?[0-9]?[0-9]?[0-9]?[0-9]?WEEKSOUTENDDATE",
                "@FIRSTDAYTHISMONTH",
                "@LASTDAYTHISMONTH",
                "@DATE",
                "@LASTDAYOFLASTMONTH",
                "@USERNAME",
                "@WORKSTATION",
                "@DOMAIN",
                "@CONNECTIONUSERNAME",
                "@DSN",
                "@SERVERNAME",
                "@DATABASE",
                "@WRUSERNAME",
                "@WRROLE",
                "@WREMAIL",
                "@WRHOSTNAME",        //hostname
                "@WRCONNECTIONPROFILE", //source database profile
                "@WRREPORTNAME" //source reportname
            };

            HostName = HostN;
            ConName = connectionProfileName;
            ReportName = reportName;

        }

        /// <summary>
        /// Public and settable, so a caller can swap or reorder patterns on an instance.
        /// GetStringDateTimeFromReservedWords builds its own instance, so it always works through
        /// the list above, in the order written there.
        /// </summary>
        public List<string> ReservedWordsList { get; set; }

        /// <summary>
        /// Returns 1 January, at midnight, of the date's year; the time of day of the input is
        /// dropped.
        /// </summary>
        public static DateTime GetFirstDayOfYear(DateTime dtDate)
        {
            DateTime CurrentYear;
            int DayOfYear;

            CurrentYear = dtDate;

            // With the Year interval DatePart yields the calendar year, 2024 for any date in 2024;
            // the week arguments do not change that result.
            DayOfYear = DatePart(DateInterval.Year, CurrentYear, FirstDayOfWeek.Sunday, FirstWeekOfYear.Jan1);


            // The year is turned into text and parsed back with Convert.ToDateTime, which follows
            // the current culture's date format. Day and month are both 1, so swapping them gives
            // the same string. For 2024 the text is "1/1/2024".
            CurrentYear = Convert.ToDateTime("1/1/" + DayOfYear.ToString());

            return CurrentYear;
        }

        /// <summary>
        /// Returns 31 December of the date's year. The date is built from the year directly, so the
        /// culture does not matter.
        /// </summary>
        public static DateTime GetLastDayOfYear(DateTime dtDate)
        {
            DateTime CurrentYear;
            int DayOfYear;

            CurrentYear = dtDate;

            DayOfYear = DatePart(DateInterval.Year, CurrentYear, FirstDayOfWeek.Sunday, FirstWeekOfYear.Jan1);


            CurrentYear = new DateTime(DayOfYear, 12, 31);

            return CurrentYear;
        }

        /// <summary>
        /// Moves the date back to day 1 of its month by subtracting Day - 1 days and keeps the time
        /// of day, so 2024-05-17 14:30 becomes 2024-05-01 14:30.
        /// </summary>
        public static DateTime GetFirstDayOfMonth(DateTime dtDate)
        {
            DateTime A;

            A = dtDate;


            A = A.AddDays(-(A.Day - 1));
            return A;


        }

        /// <summary>
        /// Returns the Sunday that starts the date's week; the time of day is kept.
        /// </summary>
        public static DateTime GetFirstDayOfWeek(DateTime dtDate)
        {
            DateTime A;
            int DayOfWeek;

            A = dtDate;

            // With FirstDayOfWeek.Sunday, DatePart's Weekday runs from 1 for Sunday to 7 for
            // Saturday.
            DayOfWeek = DatePart(DateInterval.Weekday, A, FirstDayOfWeek.Sunday, FirstWeekOfYear.Jan1);

            // Stepping back weekday - 1 days lands on Sunday. Wednesday 2024-05-15 has weekday 4,
            // so 3 days back gives 2024-05-12; a Sunday stays where it is.
            A = A.AddDays((-DayOfWeek + 1));

            return A;


        }

        /// <summary>
        /// Returns the last day of the date's month at midnight. Unlike the week helpers, it does
        /// not keep the time of day.
        /// </summary>
        public static DateTime GetLastDayOfMonth(DateTime dtDate)
        {
            DateTime A = new DateTime(dtDate.Year, dtDate.Month, 1);

            A = A.AddMonths(1);

            // A is day 1 of the following month here, so subtracting its Day, always 1, steps back
            // one day. For 2024-02-10: 2024-02-01, then 2024-03-01, then 2024-02-29.
            A = A.AddDays(-A.Day);

            return A;
        }

        /// <summary>
        /// Returns the Saturday that ends the date's week; the time of day is kept.
        /// </summary>
        public static DateTime GetLastDayOfWeek(DateTime dtDate)
        {
            DateTime A;
            int DayOfWeek;

            A = dtDate;

            DayOfWeek = DatePart(DateInterval.Weekday, A, FirstDayOfWeek.Sunday, FirstWeekOfYear.Jan1);


            // Weekday runs from 1 for Sunday to 7 for Saturday, so 7 - weekday days forward reach
            // Saturday. Wednesday 2024-05-15 has weekday 4 and moves 3 days to 2024-05-18; a
            // Saturday moves 0 days.
            A = A.AddDays(7 - DayOfWeek);

            return A;


        }




        public static string GetStringDateTimeFromReservedWords(string value)
        {
            // A new instance is used only for its pattern list. As a side effect, it resets this
            // thread's host, connection and report names to null.
            var reservedWords = new ReservedWords();

            // Patterns are applied one after another in list order, each on the text left by the
            // earlier ones, so later patterns only see what earlier replacements produced.
            for (int i = 0; i <= reservedWords.ReservedWordsList.Count - 1; i++)
            {
                // Matching is case-insensitive and unanchored, so "@3daysago" matches as well, and
                // a token is found anywhere, even inside a longer word. Each pass replaces one
                // distinct matched text; the branch's String.Replace swaps every copy of that same
                // text at once, so repeats of a token need no extra passes.
                while (Regex.Match(value, reservedWords.ReservedWordsList[i], RegexOptions.IgnoreCase) != Match.Empty)
                {
                    // Runs the same search again to obtain the Match. Its Value, in whatever case
                    // the input used, is the text that gets parsed and replaced.
                    var search = Regex.Match(value, reservedWords.ReservedWordsList[i], RegexOptions.IgnoreCase);

                    if (search.Success == true)
                    {
                        // The pattern picks the branch and the matched text supplies the numbers.
                        // DoNotSetValue = true makes the branches these patterns reach return the
                        // rewritten string before writing any Parameter, which is why null can be
                        // passed here.
                        var replaced = NonRangeReservedWords(reservedWords.ReservedWordsList[i], search.Value, null, value, true);
                        // A branch that cannot fill its token returns the text unchanged. Examples
                        // are @WRROLE, @WRUSERNAME and @WREMAIL, since no user manager is passed
                        // here, or "@5QUARTER1YEARSAGOSTARTDATE", whose quarter number has no
                        // case. Without this break the while condition would match the same token
                        // again forever; instead the token stays in the output.
                        if (replaced == value)
                            break;
                        value = replaced;
                    }
                }

            }
            // Every single quote is removed, including any typed in the input, and only the outer
            // whitespace is trimmed. The space the branches put before a value stays inside the
            // string, so "from @1MONTHSAGOSTARTDATE" on 2024-05-15 ends as "from  2024-04-01",
            // with two spaces.
            return value.Replace("'", "").Trim();
        }

        /// <summary>
        /// The field: target puts ThreadStatic on each property's backing field, because the
        /// attribute has no effect on a property itself. Each thread keeps its own three values.
        /// They are null on a thread where the constructor has not run, and a value set while
        /// handling one request is seen only by later code running on that same thread.
        /// </summary>
        [field: ThreadStatic]
        private static string HostName { get; set; }
        [field: ThreadStatic]
        private static string ConName { get; set; }
        [field: ThreadStatic]
        private static string ReportName { get; set; }



        /// <summary>
        /// Fills one matched token. ReservedWordFilterValue must be a pattern exactly as written in
        /// ReservedWordsList; it only chooses the branch. ReservedWordFilterValueAdvQuery is the
        /// text that matched: it is upper-cased to read the numbers, and every copy of it in
        /// ReservedSearchString is replaced. When DoNotSetValue is false the branch also sets
        /// Parameter.Value, so Parameter must not be null then. Dates get the quoted form;
        /// environment and user values get the raw value. The rewritten string is returned.
        /// </summary>
        public static string NonRangeReservedWords(string ReservedWordFilterValue, string ReservedWordFilterValueAdvQuery, Core.Models.Parameter Parameter, string ReservedSearchString, bool DoNotSetValue = false, string con = "", string currentUserID = "", UserManager<IdentityUser> userManager = null, RoleManager<IdentityRole> roleManager = null)
        {
            // Read once from the local clock, with the time at midnight; most date branches offset
            // from this value. The quarter and day-of-month branches read DateTime.Now again but
            // keep only its year and month.
            var today = DateTime.Now.Date;
            // Dates go into the text wrapped in single quotes, usually after a space, so a matched
            // "@DATE" becomes " '2024-05-15'".
            string sQuote = "'";


            // A null pattern skips every branch and the input string is returned unchanged.
            // Otherwise a branch is found in two steps: the pattern's length, then one character
            // at a fixed index that differs between patterns of that length. The branch then
            // compares the whole pattern with ==, which is ordinal and case-sensitive. For
            // example, the DAYSAGO pattern has 44 characters and an 'A' at index 41, against 'O'
            // for DAYSOUT.
            if (ReservedWordFilterValue != null)
                switch (ReservedWordFilterValue.Length)
                {
                    // Length 41 holds the two LASTDAY patterns; index 38 is the A of MONTHSAGO or
                    // the O of MONTHSOUT.
                    case 41:
                        switch (ReservedWordFilterValue[38])
                        {
                            case 'O':
                                if (ReservedWordFilterValue == "@LASTDAY[0-9]?[0-9]?[0-9]?[0-9]?MONTHSOUT")
                                {
                                    {
                                        string s = "";
                                        // The number is what is left after removing "@", "LASTDAY"
                                        // and "MONTHSOUT" from the upper-cased match, so
                                        // "@lastday2monthsout" yields "2". With no digits "" is
                                        // left and Convert.ToInt32 throws a FormatException.
                                        s = ReservedWordFilterValueAdvQuery.ToUpper().Replace("@", "");
                                        s = s.Replace("LASTDAY", "");
                                        s = s.Replace("MONTHSOUT", "");
                                        DateTime lfma = new DateTime(today.Year, today.Month, 1);

                                        // Starting from day 1 of this month, going n + 1 months on
                                        // and one day back lands on the last day of the month n
                                        // months ahead. On 2024-05-15, n = 2 gives 2024-08-01 and
                                        // then 2024-07-31; n = 0 gives the last day of this month.
                                        lfma = lfma.AddMonths(Convert.ToInt32(s) + 1).AddDays(-1);
                                        // In this mode the branch replaces the token and returns
                                        // at once, leaving Parameter alone. The code after the
                                        // block does the same replacement and also fills
                                        // Parameter. The other branches follow the same pattern.
                                        if (DoNotSetValue == true)
                                        {
                                            ReservedSearchString = ReservedSearchString.Replace(ReservedWordFilterValueAdvQuery, " " + sQuote + lfma.ToString("yyyy-MM-dd") + sQuote);
                                            return ReservedSearchString;
                                        }

                                        ReservedSearchString = ReservedSearchString.Replace(ReservedWordFilterValueAdvQuery, " " + sQuote + lfma.ToString("yyyy-MM-dd") + sQuote);
                                        // Parameter gets the date with its quotes but without the
                                        // leading space the text receives.
                                        Parameter.Value = sQuote + lfma.ToString("yyyy-MM-dd") + sQuote;
                                    }
                                }

                                break;
                            case 'A':
                                if (ReservedWordFilterValue == "@LASTDAY[0-9]?[0-9]?[0-9]?[0-9]?MONTHSAGO")
                                {

                                    {
                                        string s = "";
                                        s = ReservedWordFilterValueAdvQuery.ToUpper().Replace("@", "");
                                        s = s.Replace("LASTDAY", "");
                                        s = s.Replace("MONTHSAGO", "");
                                        DateTime lfma = new DateTime(today.Year, today.Month, 1);

                                        // Going n - 1 months back and one day back lands on the
                                        // last day of the month n months ago. On 2024-05-15, n = 1
                                        // gives 2024-05-01 minus a day, 2024-04-30, and n = 3
                                        // gives 2024-03-01 minus a day, 2024-02-29. n = 0 moves
                                        // one month forward and gives 2024-05-31.
                                        lfma = lfma.AddMonths(-(Convert.ToInt32(s) - 1)).AddDays(-1);
                                        if (DoNotSetValue == true)
                                        {
                                            ReservedSearchString = ReservedSearchString.Replace(ReservedWordFilterValueAdvQuery, " " + sQuote + lfma.ToString("yyyy-MM-dd") + sQuote);
                                            return ReservedSearchString;
                                        }

                                        ReservedSearchString = ReservedSearchString.Replace(ReservedWordFilterValueAdvQuery, " " + sQuote + lfma.ToString("yyyy-MM-dd") + sQuote);
                                        Parameter.Value = sQuote + lfma.ToString("yyyy-MM-dd") + sQuote;
                                    }
                                }


                                break;
                        }

                        break;
                    // Length 49 holds the two day-of-month patterns; index 46 is the A of
                    // MONTHSAGO or the O of MONTHSOUT.
                    case 49:
                        switch (ReservedWordFilterValue[46])
                        {
                            case 'O':
                                if (ReservedWordFilterValue == "@[0-9]?[0-9]?DAY[0-9]?[0-9]?[0-9]?[0-9]?MONTHSOUT")
                                {
                                    string[] WordArray;
                                    int s;
                                    {
                                        // Splitting the upper-cased match on "DAY" separates the
                                        // day from the month count: "@15DAY2MONTHSOUT" gives "@15"
                                        // and "2MONTHSOUT".
                                        WordArray = (ReservedWordFilterValueAdvQuery.ToUpper()).Split("DAY");
                                        // The month count is the second part with its suffix
                                        // removed; an empty count throws a FormatException.
                                        s = Convert.ToInt32((WordArray[1].Replace("MONTHSOUT", "")));
                                        DateTime lfma = DateTime.Now.AddMonths(s);
                                        // Only the year and month of the shifted date are kept,
                                        // and the day is the digits before DAY. For the example on
                                        // 2024-05-15 the assembled text is "2024-7-15", which
                                        // Convert.ToDateTime parses. A day the month lacks, such
                                        // as 31 in June, or no day digits at all, makes the parse
                                        // throw a FormatException.
                                        lfma = Convert.ToDateTime((lfma.Year) + "-" + lfma.Month + "-" + WordArray[0].Replace("@", ""));
                                        if (DoNotSetValue == true)
                                        {
                                            ReservedSearchString = ReservedSearchString.Replace(ReservedWordFilterValueAdvQuery, " " + sQuote + lfma.ToString("yyyy-MM-dd") + sQuote);
                                            return ReservedSearchString;
                                        }

                                        ReservedSearchString = ReservedSearchString.Replace(ReservedWordFilterValueAdvQuery, " " + sQuote + lfma.ToString("yyyy-MM-dd") + sQuote);
                                        Parameter.Value = sQuote + lfma.ToString("yyyy-MM-dd") + sQuote;
                                    }
                                }

                                break;
                            case 'A':

                                if (ReservedWordFilterValue == "@[0-9]?[0-9]?DAY[0-9]?[0-9]?[0-9]?[0-9]?MONTHSAGO")
                                {
                                    string[] WordArray;
                                    int s;
                                    {
                                        WordArray = (ReservedWordFilterValueAdvQuery.ToUpper()).Split("DAY");
                                        // The count is negated, so "@1DAY3MONTHSAGO" on 2024-05-15
                                        // shifts to February 2024 and produces 2024-02-01.
                                        s = Convert.ToInt32((WordArray[1].Replace("MONTHSAGO", ""))) * -1;
                                        DateTime lfma = DateTime.Now.AddMonths(s);
                                        lfma = Convert.ToDateTime((lfma.Year) + "-" + lfma.Month + "-" + WordArray[0].Replace("@", ""));
                                        if (DoNotSetValue == true)
                                        {
                                            ReservedSearchString = ReservedSearchString.Replace(ReservedWordFilterValueAdvQuery, " " + sQuote + lfma.ToString("yyyy-MM-dd") + sQuote);
                                            return ReservedSearchString;
                                        }

                                        ReservedSearchString = ReservedSearchString.Replace(ReservedWordFilterValueAdvQuery, " " + sQuote + lfma.ToString("yyyy-MM-dd") + sQuote);
                                        Parameter.Value = sQuote + lfma.ToString("yyyy-MM-dd") + sQuote;

                                    }
                                }

                                break;
                        }

                        break;
                    // Length 54 is shared by two groups. The @TODAY day-month patterns are picked
                    // out by index 2, the O of "@TODAY" or the o of "@Today". The four
                    // digit-prefixed STARTDATE patterns for years and weeks have the '0' of
                    // "[0-9]" at that index.
                    case 54:
                        switch (ReservedWordFilterValue[2])
                        {
                            case 'O':
                                if (ReservedWordFilterValue == "@TODAY[0-9]?[0-9]?DAY[0-9]?[0-9]?[0-9]?[0-9]?MONTHSAGO")
                                {
                                    string s;
                                    {
                                        s = "";
                                        s = ReservedWordFilterValue.ToUpper().Replace("@TODAY", "");
                                        s = s.Replace("MONTHSAGO", "");
                                        s = "-" + s;

                                        if (DoNotSetValue == true)
                                        {
                                            // The "-" prefix added above makes the month offset
                                            // negative, so AddMonths moves back from today.
                                            ReservedSearchString = ReservedSearchString.Replace(ReservedWordFilterValueAdvQuery, " " + sQuote + today.AddMonths(Convert.ToInt32(s)).ToString("yyyy-MM-dd") + sQuote);
                                            return ReservedSearchString;
                                        }

                                        //Set SQL dates YYYY-MM-DD
                                        ReservedSearchString = ReservedSearchString.Replace(ReservedWordFilterValueAdvQuery, " " + sQuote + today.AddMonths(Convert.ToInt32(s)).ToString("yyyy-MM-dd") + sQuote);
                                        Parameter.Value = sQuote + today.AddMonths(Convert.ToInt32(s)).ToString("yyyy-MM-dd") + sQuote;
                                    }
                                }

                                break;
                            case 'o':
                                if (ReservedWordFilterValue == "@Today[0-9]?[0-9]?DAY[0-9]?[0-9]?[0-9]?[0-9]?MONTHSOUT")
                                {
                                    string s;
                                    {
                                        s = "";
                                        s = ReservedWordFilterValue.ToUpper().Replace("@TODAY", "");
                                        s = s.Replace("MONTHSOUT", "");
                                        if (DoNotSetValue == true)
                                        {
                                            ReservedSearchString = ReservedSearchString.Replace(ReservedWordFilterValueAdvQuery, " " + sQuote + today.AddMonths(Convert.ToInt32(s)).ToString("yyyy-MM-dd") + sQuote);
                                        }

                                        //Set SQL dates YYYY-MM-DD
                                        ReservedSearchString = ReservedSearchString.Replace(ReservedWordFilterValueAdvQuery, " " + sQuote + today.AddMonths(Convert.ToInt32(s)).ToString("yyyy-MM-dd") + sQuote);
                                        Parameter.Value = sQuote + today.AddMonths(Convert.ToInt32(s)).ToString("yyyy-MM-dd") + sQuote;
                                    }
                                }

                                break;
                            // All four patterns here have 54 characters and a '0' at index 2, so
                            // only the full comparisons below tell them apart.
                            case '0':
                                if (ReservedWordFilterValue == "@[0-9]?[0-9]?[0-9]?[0-9]?[0-9]?[0-9]?YEARSAGOSTARTDATE")
                                {

                                    string s;
                                    {
                                        DateTime a = default(DateTime);
                                        s = "";
                                        s = ReservedWordFilterValueAdvQuery.ToUpper().Replace("@", "");
                                        s = s.Replace("YEARSAGOSTARTDATE", "");
                                        s = "-" + s;
                                        int dayOfYear = DatePart(DateInterval.Year, today, FirstDayOfWeek.Sunday, FirstWeekOfYear.Jan1);
                                        // dayOfYear holds the calendar year, and + is evaluated
                                        // left to right, so the two numbers are added before the
                                        // suffix is appended. With s = "-2" on 2024-05-15 the text
                                        // is "2022-01-01". An offset large enough to make the year
                                        // zero or negative gives text the parse rejects.
                                        a = Convert.ToDateTime(dayOfYear + Convert.ToInt32(s) + "-01-01");
                                        DateTime a1 = Convert.ToDateTime(dayOfYear + Convert.ToInt32(s) + "-12-31");
                                        if (DoNotSetValue == true)
                                        {
                                            ReservedSearchString = ReservedSearchString.Replace(ReservedWordFilterValueAdvQuery, " " + sQuote + a.ToString("yyyy-MM-dd") + sQuote);
                                            return ReservedSearchString;
                                        }

                                        ReservedSearchString = ReservedSearchString.Replace(ReservedWordFilterValueAdvQuery, " " + sQuote + a.ToString("yyyy-MM-dd") + sQuote);
                                        Parameter.Value = sQuote + a.ToString("yyyy-MM-dd") + sQuote;
                                    }
                                }

                                else if (ReservedWordFilterValue == "@[0-9]?[0-9]?[0-9]?[0-9]?[0-9]?[0-9]?YEARSOUTSTARTDATE")
                                {

                                    string s;
                                    {
                                        DateTime a = default(DateTime);
                                        s = "";
                                        s = ReservedWordFilterValueAdvQuery.ToUpper().Replace("@", "");
                                        s = s.Replace("YEARSOUTSTARTDATE", "");
                                        int dayOfYear = DatePart(DateInterval.Year, today, FirstDayOfWeek.Sunday, FirstWeekOfYear.Jan1);
                                        // The OUT form adds no sign, so "@2YEARSOUTSTARTDATE" on
                                        // 2024-05-15 gives 2026-01-01.
                                        a = Convert.ToDateTime(dayOfYear + Convert.ToInt32(s) + "-01-01");
                                        DateTime a1 = Convert.ToDateTime(dayOfYear + Convert.ToInt32(s) + "-12-31");
                                        if (DoNotSetValue == true)
                                        {
                                            ReservedSearchString = ReservedSearchString.Replace(ReservedWordFilterValueAdvQuery, " " + sQuote + a.ToString("yyyy-MM-dd") + sQuote);
                                            return ReservedSearchString;
                                        }

                                        ReservedSearchString = ReservedSearchString.Replace(ReservedWordFilterValueAdvQuery, " " + sQuote + a.ToString("yyyy-MM-dd") + sQuote);
                                        Parameter.Value = sQuote + a.ToString("yyyy-MM-dd") + sQuote;
                                    }
                                }

                                else if (ReservedWordFilterValue == "@[0-9]?[0-9]?[0-9]?[0-9]?[0-9]?[0-9]?WEEKSAGOSTARTDATE")
                                {
                                    string s;
                                    {
                                        DateTime a = default(DateTime);
                                        DateTime a1 = default(DateTime);
                                        s = "";
                                        s = ReservedWordFilterValueAdvQuery.ToUpper().Replace("@", "");
                                        s = s.Replace("WEEKSAGOSTARTDATE", "");
                                        s = "-" + s;
                                        // The date n weeks back is moved to its Sunday.
                                        // "@1WEEKSAGOSTARTDATE" on Wednesday 2024-05-15 goes to
                                        // 2024-05-08 and then to 2024-05-05; n = 0 gives this
                                        // week's Sunday, 2024-05-12.
                                        a = GetFirstDayOfWeek(today.AddDays(Convert.ToInt32(s) * 7));
                                        a1 = GetLastDayOfWeek(today.AddDays(Convert.ToInt32(s) * 7));
                                        if (DoNotSetValue == true)
                                        {
                                            ReservedSearchString = ReservedSearchString.Replace(ReservedWordFilterValueAdvQuery, " " + sQuote + a.ToString("yyyy-MM-dd") + sQuote);
                                            return ReservedSearchString;
                                        }


                                        ReservedSearchString = ReservedSearchString.Replace(ReservedWordFilterValueAdvQuery, " " + sQuote + a.ToString("yyyy-MM-dd") + sQuote);
                                        Parameter.Value = sQuote + a.ToString("yyyy-MM-dd") + sQuote;
                                    }
                                }

                                else if (ReservedWordFilterValue == "@[0-9]?[0-9]?[0-9]?[0-9]?[0-9]?[0-9]?WEEKSOUTSTARTDATE")
                                {
                                    string s;
                                    {
                                        DateTime a = default(DateTime);
                                        DateTime a1 = default(DateTime);
                                        s = "";
                                        s = ReservedWordFilterValueAdvQuery.ToUpper().Replace("@", "");
                                        s = s.Replace("WEEKSOUTSTARTDATE", "");
                                        // Forward by n weeks, then back to that week's Sunday:
                                        // "@1WEEKSOUTSTARTDATE" on 2024-05-15 gives 2024-05-22 and
                                        // then 2024-05-19.
                                        a = GetFirstDayOfWeek(today.AddDays(Convert.ToInt32(s) * 7));
                                        a1 = GetLastDayOfWeek(today.AddDays(Convert.ToInt32(s) * 7));
                                        if (DoNotSetValue == true)
                                        {
                                            ReservedSearchString = ReservedSearchString.Replace(ReservedWordFilterValueAdvQuery, " " + sQuote + a.ToString("yyyy-MM-dd") + sQuote);
                                            return ReservedSearchString;
                                        }

                                        ReservedSearchString = ReservedSearchString.Replace(ReservedWordFilterValueAdvQuery, " " + sQuote + a.ToString("yyyy-MM-dd") + sQuote);
                                        Parameter.Value = sQuote + a.ToString("yyyy-MM-dd") + sQuote;
                                    }
                                }

                                break;
                        }

                        break;
                    // Length 44 holds the plain day-offset patterns; index 41 is the A of DAYSAGO
                    // or the O of DAYSOUT.
                    case 44:
                        switch (ReservedWordFilterValue[41])
                        {
                            case 'A':
                                if (ReservedWordFilterValue == "@[0-9]?[0-9]?[0-9]?[0-9]?[0-9]?[0-9]?DAYSAGO")
                                {
                                    string s;
                                    {
                                        s = "";
                                        s = ReservedWordFilterValueAdvQuery.ToUpper().Replace("@", "");
                                        s = s.Replace("DAYSAGO", "");
                                        // The "-" prefix makes the offset negative: "@3DAYSAGO" on
                                        // 2024-05-15 gives -3 and 2024-05-12.
                                        s = "-" + s;
                                        if (DoNotSetValue == true)
                                        {
                                            ReservedSearchString = ReservedSearchString.Replace(ReservedWordFilterValueAdvQuery, " " + sQuote + today.AddDays(Convert.ToInt32(s)).ToString("yyyy-MM-dd") + sQuote);
                                            return ReservedSearchString;
                                        }

                                        ReservedSearchString = ReservedSearchString.Replace(ReservedWordFilterValueAdvQuery, " " + sQuote + today.AddDays(Convert.ToInt32(s)).ToString("yyyy-MM-dd") + sQuote);
                                        Parameter.Value = sQuote + today.AddDays(Convert.ToInt32(s)).ToString("yyyy-MM-dd") + sQuote;
                                    }
                                }

                                break;
                            case 'O':
                                if (ReservedWordFilterValue == "@[0-9]?[0-9]?[0-9]?[0-9]?[0-9]?[0-9]?DAYSOUT")
                                {
                                    string s;
                                    {
                                        s = "";
                                        s = ReservedWordFilterValueAdvQuery.ToUpper().Replace("@", "");
                                        s = s.Replace("DAYSOUT", "");
                                        // Convert.ToInt32 accepts the leading "+", so "@10DAYSOUT"
                                        // on 2024-05-15 gives 2024-05-25. With no digits "+" alone
                                        // cannot be parsed.
                                        s = "+" + s;

                                        if (DoNotSetValue == true)
                                        {
                                            ReservedSearchString = ReservedSearchString.Replace(ReservedWordFilterValueAdvQuery, " " + sQuote + today.AddDays(Convert.ToInt32(s)).ToString("yyyy-MM-dd") + sQuote);
                                            return ReservedSearchString;
                                        }

                                        ReservedSearchString = ReservedSearchString.Replace(ReservedWordFilterValueAdvQuery, " " + sQuote + today.AddDays(Convert.ToInt32(s)).ToString("yyyy-MM-dd") + sQuote);
                                        Parameter.Value = sQuote + today.AddDays(Convert.ToInt32(s)).ToString("yyyy-MM-dd") + sQuote;
                                    }
                                }

                                break;
                        }

                        break;
                    // Length 7 covers @DOMAIN and @WRROLE, told apart by the letter at index 1.
                    case 7:
                        switch (ReservedWordFilterValue[1])
                        {
                            case 'D':
                                if (ReservedWordFilterValue == "@DOMAIN")
                                {
                                    if (DoNotSetValue == true)
                                    {
                                        // The domain name is quoted but, unlike the dates, gets no
                                        // leading space; Parameter receives it without quotes.
                                        ReservedSearchString = ReservedSearchString.Replace(ReservedWordFilterValueAdvQuery, sQuote + Environment.UserDomainName + sQuote);
                                        return ReservedSearchString;
                                    }

                                    ReservedSearchString = ReservedSearchString.Replace(ReservedWordFilterValueAdvQuery, sQuote + Environment.UserDomainName + sQuote);
                                    Parameter.Value = Environment.UserDomainName;
                                }

                                break;
                            case 'W':

                                if (ReservedWordFilterValue == "@WRROLE")
                                {
                                    // Without a user manager the string comes back unchanged.
                                    // GetStringDateTimeFromReservedWords passes none, so that path
                                    // never fills this token.
                                    if (userManager == null)
                                        return ReservedSearchString;

                                    // Both lookups block the calling thread until the asynchronous
                                    // user-store call completes.
                                    var user = userManager.FindByIdAsync(currentUserID).GetAwaiter().GetResult();
                                    var roles = userManager.GetRolesAsync(user).GetAwaiter().GetResult();
                                    string RoleList = "";

                                    // Roles are joined in the order GetRolesAsync returns them,
                                    // each followed by a comma. TrimEnd then strips the trailing
                                    // commas, so Admin and Viewer become "Admin,Viewer" and no
                                    // roles give an empty string.
                                    foreach (var role in roles)
                                    {
                                        RoleList = RoleList + role + ",";
                                    }


                                    RoleList = RoleList.TrimEnd(",".ToCharArray());

                                    if (DoNotSetValue == true)
                                    {
                                        // The role list goes in bare, with no surrounding quotes;
                                        // Parameter gets the same text.
                                        ReservedSearchString = ReservedSearchString.Replace(ReservedWordFilterValueAdvQuery, RoleList);
                                        return ReservedSearchString;
                                    }

                                    ReservedSearchString = ReservedSearchString.Replace(ReservedWordFilterValueAdvQuery, RoleList);
                                    Parameter.Value = RoleList;
                                }
                                break;
                        }

                        break;
                    // Length 11 covers @WRUSERNAME and @WRHOSTNAME, told apart by the U or H at
                    // index 3.
                    case 11:
                        switch (ReservedWordFilterValue[3])
                        {

                            case 'U':
                                if (ReservedWordFilterValue == "@WRUSERNAME")
                                {
                                    // As for @WRROLE, the string is returned unchanged when no
                                    // user manager is given.
                                    if (userManager == null)
                                        return ReservedSearchString;

                                    // The user is looked up by currentUserID, blocking until the
                                    // store answers.
                                    var user = userManager.FindByIdAsync(currentUserID).GetAwaiter().GetResult();
                                    if (DoNotSetValue == true)
                                    {
                                        // The user name is inserted without surrounding quotes, and any
                                        // quote in it is doubled.
                                        ReservedSearchString = ReservedSearchString.Replace(ReservedWordFilterValueAdvQuery, (user.UserName ?? "").Replace(sQuote, sQuote + sQuote));
                                        return ReservedSearchString;
                                    }

                                    ReservedSearchString = ReservedSearchString.Replace(ReservedWordFilterValueAdvQuery, (user.UserName ?? "").Replace(sQuote, sQuote + sQuote));
                                    // Parameter gets the user name as stored, without quote
                                    // doubling.
                                    Parameter.Value = user.UserName;
                                }

                                break;

                            case 'H':
                                if (ReservedWordFilterValue == "@WRHOSTNAME")
                                {
                                    if (DoNotSetValue == true)
                                    {
                                        // HostName is whatever this thread's most recent
                                        // constructor call stored. It is null after
                                        // GetStringDateTimeFromReservedWords has run on this
                                        // thread, and null concatenates as empty, giving "''".
                                        ReservedSearchString = ReservedSearchString.Replace(ReservedWordFilterValueAdvQuery, sQuote + HostName + sQuote);
                                        return ReservedSearchString;
                                    }

                                    ReservedSearchString = ReservedSearchString.Replace(ReservedWordFilterValueAdvQuery, sQuote + HostName + sQuote);
                                    // Parameter gets HostName as is, which is null when this
                                    // thread's last constructor call had no host name.
                                    Parameter.Value = HostName;
                                }

                                break;
                        }

                        break;
                    // Length 61 holds the two quarter STARTDATE patterns; index 49 is the A of
                    // YEARSAGO or the O of YEARSOUT.
                    case 61:
                        switch (ReservedWordFilterValue[49])
                        {
                            case 'A':
                                if (ReservedWordFilterValue == "@[0-9]?[0-9]?QUARTER[0-9]?[0-9]?[0-9]?[0-9]?YEARSAGOSTARTDATE")
                                {
                                    // Splitting on "QUARTER" gives the quarter number before it
                                    // and the year count after it: "@2QUARTER1YEARSAGOSTARTDATE"
                                    // yields quarter 2 and 1 year.
                                    string[] a = (ReservedWordFilterValueAdvQuery.ToUpper()).Split("QUARTER");
                                    int s = Convert.ToInt32((a[1].ToUpper().Replace("YEARSAGOSTARTDATE", "")));

                                    int qq = Convert.ToInt32(a[0].Replace("@", ""));

                                    // Each case uses fixed bounds: Q1 from 01-01 to 03-31, Q2 from
                                    // 04-01 to 06-30, Q3 from 07-01 to 09-30 and Q4 from 10-01 to
                                    // 12-31. Any other number matches no case and the string is
                                    // returned unchanged.
                                    switch (qq)
                                    {
                                        case 1:
                                            {

                                                // The year comes from the current date shifted back
                                                // s years, so "@1QUARTER1YEARSAGOSTARTDATE" on
                                                // 2024-05-15 uses 2023 and becomes 2023-01-01. On 29
                                                // February AddYears moves the day to the 28th, which
                                                // leaves the year right.
                                                int dayOfYear = DatePart(DateInterval.Year, DateTime.Now.AddYears(-s), FirstDayOfWeek.Sunday, FirstWeekOfYear.Jan1);
                                                DateTime firstDayQtr = Convert.ToDateTime(dayOfYear + "-01-01");
                                                DateTime lastDayQtr = Convert.ToDateTime(dayOfYear + "-03-31");
                                                if (DoNotSetValue == true)
                                                {
                                                    ReservedSearchString = ReservedSearchString.Replace(ReservedWordFilterValueAdvQuery, " " + sQuote + firstDayQtr.ToString("yyyy-MM-dd") + sQuote);
                                                    return ReservedSearchString;
                                                }

                                                ReservedSearchString = ReservedSearchString.Replace(ReservedWordFilterValueAdvQuery, " " + sQuote + firstDayQtr.ToString("yyyy-MM-dd") + sQuote);
                                                Parameter.Value = sQuote + firstDayQtr.ToString("yyyy-MM-dd") + sQuote;

                                                break;
                                            }

                                        case 2:
                                            {
                                                // Same year rule as case 1:
                                                // "@2QUARTER1YEARSAGOSTARTDATE" on 2024-05-15 gives
                                                // 2023-04-01.
                                                int dayOfYear = DatePart(DateInterval.Year, DateTime.Now.AddYears(-s), FirstDayOfWeek.Sunday, FirstWeekOfYear.Jan1);
                                                DateTime firstDayQtr = Convert.ToDateTime(dayOfYear + "-04-01");
                                                DateTime lastDayQtr = Convert.ToDateTime(dayOfYear + "-06-30");
                                                if (DoNotSetValue == true)
                                                {
                                                    ReservedSearchString = ReservedSearchString.Replace(ReservedWordFilterValueAdvQuery, " " + sQuote + firstDayQtr.ToString("yyyy-MM-dd") + sQuote);
                                                    return ReservedSearchString;
                                                }

                                                ReservedSearchString = ReservedSearchString.Replace(ReservedWordFilterValueAdvQuery, " " + sQuote + firstDayQtr.ToString("yyyy-MM-dd") + sQuote);
                                                Parameter.Value = sQuote + firstDayQtr.ToString("yyyy-MM-dd") + sQuote;

                                                break;
                                            }

                                        case 3:
                                            {
                                                int dayOfYear = DatePart(DateInterval.Year, DateTime.Now.AddYears(-s), FirstDayOfWeek.Sunday, FirstWeekOfYear.Jan1);
                                                DateTime firstDayQtr = Convert.ToDateTime(dayOfYear + "-07-01");
                                                DateTime lastDayQtr = Convert.ToDateTime(dayOfYear + "-09-30");
                                                if (DoNotSetValue == true)
                                                {
                                                    ReservedSearchString = ReservedSearchString.Replace(ReservedWordFilterValueAdvQuery, " " + sQuote + firstDayQtr.ToString("yyyy-MM-dd") + sQuote);
                                                    return ReservedSearchString;
                                                }

                                                ReservedSearchString = ReservedSearchString.Replace(ReservedWordFilterValueAdvQuery, " " + sQuote + firstDayQtr.ToString("yyyy-MM-dd") + sQuote);
                                                Parameter.Value = sQuote + firstDayQtr.ToString("yyyy-MM-dd") + sQuote;
                                                break;
                                            }

                                        case 4:
                                            {
                                                int dayOfYear = DatePart(DateInterval.Year, DateTime.Now.AddYears(-s), FirstDayOfWeek.Sunday, FirstWeekOfYear.Jan1);
                                                DateTime firstDayQtr = Convert.ToDateTime(dayOfYear + "-10-01");
                                                DateTime lastDayQtr = Convert.ToDateTime(dayOfYear + "-12-31");
                                                if (DoNotSetValue == true)
                                                {
                                                    ReservedSearchString = ReservedSearchString.Replace(ReservedWordFilterValueAdvQuery, " " + sQuote + firstDayQtr.ToString("yyyy-MM-dd") + sQuote);
                                                    return ReservedSearchString;
                                                }

                                                ReservedSearchString = ReservedSearchString.Replace(ReservedWordFilterValueAdvQuery, " " + sQuote + firstDayQtr.ToString("yyyy-MM-dd") + sQuote);
                                                Parameter.Value = sQuote + firstDayQtr.ToString("yyyy-MM-dd") + sQuote;
                                                break;
                                            }
                                    }

                                }

                                break;
                            case 'O':
                                if (ReservedWordFilterValue == "@[0-9]?[0-9]?QUARTER[0-9]?[0-9]?[0-9]?[0-9]?YEARSOUTSTARTDATE")
                                {
                                    string[] a = (ReservedWordFilterValueAdvQuery.ToUpper()).Split("QUARTER");
                                    // For the OUT form the year count is added rather than
                                    // subtracted.
                                    int s = Convert.ToInt32((a[1].ToUpper().Replace("YEARSOUTSTARTDATE", "")));

                                    int qq = Convert.ToInt32(a[0].Replace("@", ""));

                                    switch (qq)
                                    {
                                        case 1:
                                            {
                                                // "@1QUARTER0YEARSOUTSTARTDATE" on 2024-05-15 stays
                                                // in 2024 and gives 2024-01-01.
                                                int dayOfYear = DatePart(DateInterval.Year, DateTime.Now.AddYears(s), FirstDayOfWeek.Sunday, FirstWeekOfYear.Jan1);
                                                DateTime firstDayQtr = Convert.ToDateTime(dayOfYear + "-01-01");
                                                DateTime lastDayQtr = Convert.ToDateTime(dayOfYear + "-03-31");
                                                if (DoNotSetValue == true)
                                                {
                                                    ReservedSearchString = ReservedSearchString.Replace(ReservedWordFilterValueAdvQuery, " " + sQuote + firstDayQtr.ToString("yyyy-MM-dd") + sQuote);
                                                    return ReservedSearchString;
                                                }

                                                ReservedSearchString = ReservedSearchString.Replace(ReservedWordFilterValueAdvQuery, " " + sQuote + firstDayQtr.ToString("yyyy-MM-dd") + sQuote);
                                                Parameter.Value = sQuote + firstDayQtr.ToString("yyyy-MM-dd") + sQuote;

                                                break;
                                            }

                                        case 2:
                                            {
                                                int dayOfYear = DatePart(DateInterval.Year, DateTime.Now.AddYears(s), FirstDayOfWeek.Sunday, FirstWeekOfYear.Jan1);
                                                DateTime firstDayQtr = Convert.ToDateTime(dayOfYear + "-04-01");
                                                DateTime lastDayQtr = Convert.ToDateTime(dayOfYear + "-06-30");
                                                if (DoNotSetValue == true)
                                                {
                                                    ReservedSearchString = ReservedSearchString.Replace(ReservedWordFilterValueAdvQuery, " " + sQuote + firstDayQtr.ToString("yyyy-MM-dd") + sQuote);
                                                    return ReservedSearchString;
                                                }

                                                ReservedSearchString = ReservedSearchString.Replace(ReservedWordFilterValueAdvQuery, " " + sQuote + firstDayQtr.ToString("yyyy-MM-dd") + sQuote);
                                                Parameter.Value = sQuote + firstDayQtr.ToString("yyyy-MM-dd") + sQuote;

                                                break;
                                            }

                                        case 3:
                                            {
                                                // "@3QUARTER1YEARSOUTSTARTDATE" on 2024-05-15 uses
                                                // 2025 and gives 2025-07-01.
                                                int dayOfYear = DatePart(DateInterval.Year, DateTime.Now.AddYears(s), FirstDayOfWeek.Sunday, FirstWeekOfYear.Jan1);
                                                DateTime firstDayQtr = Convert.ToDateTime(dayOfYear + "-07-01");
                                                DateTime lastDayQtr = Convert.ToDateTime(dayOfYear + "-09-30");
                                                if (DoNotSetValue == true)
                                                {
                                                    ReservedSearchString = ReservedSearchString.Replace(ReservedWordFilterValueAdvQuery, " " + sQuote + firstDayQtr.ToString("yyyy-MM-dd") + sQuote);
                                                    return ReservedSearchString;
                                                }

                                                ReservedSearchString = ReservedSearchString.Replace(ReservedWordFilterValueAdvQuery, " " + sQuote + firstDayQtr.ToString("yyyy-MM-dd") + sQuote);
                                                Parameter.Value = sQuote + firstDayQtr.ToString("yyyy-MM-dd") + sQuote;
                                                break;
                                            }

                                        case 4:
                                            {
                                                int dayOfYear = DatePart(DateInterval.Year, DateTime.Now.AddYears(s), FirstDayOfWeek.Sunday, FirstWeekOfYear.Jan1);
                                                DateTime firstDayQtr = Convert.ToDateTime(dayOfYear + "-10-01");
                                                DateTime lastDayQtr = Convert.ToDateTime(dayOfYear + "-12-31");
                                                if (DoNotSetValue == true)
                                                {
                                                    ReservedSearchString = ReservedSearchString.Replace(ReservedWordFilterValueAdvQuery, " " + sQuote + firstDayQtr.ToString("yyyy-MM-dd") + sQuote);
                                                    return ReservedSearchString;
                                                }

                                                ReservedSearchString = ReservedSearchString.Replace(ReservedWordFilterValueAdvQuery, " " + sQuote + firstDayQtr.ToString("yyyy-MM-dd") + sQuote);
                                                Parameter.Value = sQuote + firstDayQtr.ToString("yyyy-MM-dd") + sQuote;
                                                break;
                                            }
                                    }
                                }

                                break;


                        }

                        break;
                    // Length 59 holds the two quarter ENDDATE patterns, with the same index-49
                    // split. These branches write the quarter's last day instead of its first.
                    case 59:
                        switch (ReservedWordFilterValue[49])
                        {
                            case 'A':
                                if (ReservedWordFilterValue == "@[0-9]?[0-9]?QUARTER[0-9]?[0-9]?[0-9]?[0-9]?YEARSAGOENDDATE")
                                {
                                    string[] a = (ReservedWordFilterValueAdvQuery.ToUpper()).Split("QUARTER");
                                    int s = Convert.ToInt32((a[1].ToUpper().Replace("YEARSAGOENDDATE", "")));

                                    int qq = Convert.ToInt32(a[0].Replace("@", ""));

                                    switch (qq)
                                    {
                                        case 1:
                                            {
                                                // "@1QUARTER1YEARSAGOENDDATE" on 2024-05-15 uses
                                                // 2023 and gives 2023-03-31.
                                                int dayOfYear = DatePart(DateInterval.Year, DateTime.Now.AddYears(-s), FirstDayOfWeek.Sunday, FirstWeekOfYear.Jan1);
                                                DateTime firstDayQtr = Convert.ToDateTime(dayOfYear + "-01-01");
                                                DateTime lastDayQtr = Convert.ToDateTime(dayOfYear + "-03-31");
                                                if (DoNotSetValue == true)
                                                {
                                                    ReservedSearchString = ReservedSearchString.Replace(ReservedWordFilterValueAdvQuery, " " + sQuote + lastDayQtr.ToString("yyyy-MM-dd") + sQuote);
                                                    return ReservedSearchString;
                                                }

                                                ReservedSearchString = ReservedSearchString.Replace(ReservedWordFilterValueAdvQuery, " " + sQuote + lastDayQtr.ToString("yyyy-MM-dd") + sQuote);
                                                Parameter.Value = sQuote + lastDayQtr.ToString("yyyy-MM-dd") + sQuote;

                                                break;
                                            }

                                        case 2:
                                            {
                                                int dayOfYear = DatePart(DateInterval.Year, DateTime.Now.AddYears(-s), FirstDayOfWeek.Sunday, FirstWeekOfYear.Jan1);
                                                DateTime firstDayQtr = Convert.ToDateTime(dayOfYear + "-04-01");
                                                DateTime lastDayQtr = Convert.ToDateTime(dayOfYear + "-06-30");
                                                if (DoNotSetValue == true)
                                                {
                                                    ReservedSearchString = ReservedSearchString.Replace(ReservedWordFilterValueAdvQuery, " " + sQuote + lastDayQtr.ToString("yyyy-MM-dd") + sQuote);
                                                    return ReservedSearchString;
                                                }

                                                ReservedSearchString = ReservedSearchString.Replace(ReservedWordFilterValueAdvQuery, " " + sQuote + lastDayQtr.ToString("yyyy-MM-dd") + sQuote);
                                                Parameter.Value = sQuote + lastDayQtr.ToString("yyyy-MM-dd") + sQuote;

                                                break;
                                            }

                                        case 3:
                                            {
                                                int dayOfYear = DatePart(DateInterval.Year, DateTime.Now.AddYears(-s), FirstDayOfWeek.Sunday, FirstWeekOfYear.Jan1);
                                                DateTime firstDayQtr = Convert.ToDateTime(dayOfYear + "-07-01");
                                                DateTime lastDayQtr = Convert.ToDateTime(dayOfYear + "-09-30");
                                                if (DoNotSetValue == true)
                                                {
                                                    ReservedSearchString = ReservedSearchString.Replace(ReservedWordFilterValueAdvQuery, " " + sQuote + lastDayQtr.ToString("yyyy-MM-dd") + sQuote);
                                                    return ReservedSearchString;
                                                }

                                                ReservedSearchString = ReservedSearchString.Replace(ReservedWordFilterValueAdvQuery, " " + sQuote + lastDayQtr.ToString("yyyy-MM-dd") + sQuote);
                                                Parameter.Value = sQuote + lastDayQtr.ToString("yyyy-MM-dd") + sQuote;
                                                break;
                                            }

                                        case 4:
                                            {
                                                int dayOfYear = DatePart(DateInterval.Year, DateTime.Now.AddYears(-s), FirstDayOfWeek.Sunday, FirstWeekOfYear.Jan1);
                                                DateTime firstDayQtr = Convert.ToDateTime(dayOfYear + "-10-01");
                                                DateTime lastDayQtr = Convert.ToDateTime(dayOfYear + "-12-31");
                                                if (DoNotSetValue == true)
                                                {
                                                    ReservedSearchString = ReservedSearchString.Replace(ReservedWordFilterValueAdvQuery, " " + sQuote + lastDayQtr.ToString("yyyy-MM-dd") + sQuote);
                                                    return ReservedSearchString;
                                                }

                                                ReservedSearchString = ReservedSearchString.Replace(ReservedWordFilterValueAdvQuery, " " + sQuote + lastDayQtr.ToString("yyyy-MM-dd") + sQuote);
                                                Parameter.Value = sQuote + lastDayQtr.ToString("yyyy-MM-dd") + sQuote;
                                                break;
                                            }
                                    }
                                }

                                break;
                            case 'O':
                                if (ReservedWordFilterValue == "@[0-9]?[0-9]?QUARTER[0-9]?[0-9]?[0-9]?[0-9]?YEARSOUTENDDATE")
                                {
                                    string[] a = (ReservedWordFilterValueAdvQuery.ToUpper()).Split("QUARTER");
                                    int s = Convert.ToInt32((a[1].ToUpper().Replace("YEARSOUTENDDATE", "")));

                                    int qq = Convert.ToInt32(a[0].Replace("@", ""));

                                    switch (qq)
                                    {
                                        case 1:
                                            {
                                                // "@1QUARTER0YEARSOUTENDDATE" on 2024-05-15 gives
                                                // 2024-03-31.
                                                int dayOfYear = DatePart(DateInterval.Year, DateTime.Now.AddYears(s), FirstDayOfWeek.Sunday, FirstWeekOfYear.Jan1);
                                                DateTime firstDayQtr = Convert.ToDateTime(dayOfYear + "-01-01");
                                                DateTime lastDayQtr = Convert.ToDateTime(dayOfYear + "-03-31");
                                                if (DoNotSetValue == true)
                                                {
                                                    ReservedSearchString = ReservedSearchString.Replace(ReservedWordFilterValueAdvQuery, " " + sQuote + lastDayQtr.ToString("yyyy-MM-dd") + sQuote);
                                                    return ReservedSearchString;
                                                }

                                                ReservedSearchString = ReservedSearchString.Replace(ReservedWordFilterValueAdvQuery, " " + sQuote + lastDayQtr.ToString("yyyy-MM-dd") + sQuote);
                                                Parameter.Value = sQuote + lastDayQtr.ToString("yyyy-MM-dd") + sQuote;

                                                break;
                                            }

                                        case 2:
                                            {
                                                int dayOfYear = DatePart(DateInterval.Year, DateTime.Now.AddYears(s), FirstDayOfWeek.Sunday, FirstWeekOfYear.Jan1);
                                                DateTime firstDayQtr = Convert.ToDateTime(dayOfYear + "-04-01");
                                                DateTime lastDayQtr = Convert.ToDateTime(dayOfYear + "-06-30");
                                                if (DoNotSetValue == true)
                                                {
                                                    ReservedSearchString = ReservedSearchString.Replace(ReservedWordFilterValueAdvQuery, " " + sQuote + lastDayQtr.ToString("yyyy-MM-dd") + sQuote);
                                                    return ReservedSearchString;
                                                }

                                                ReservedSearchString = ReservedSearchString.Replace(ReservedWordFilterValueAdvQuery, " " + sQuote + lastDayQtr.ToString("yyyy-MM-dd") + sQuote);
                                                Parameter.Value = sQuote + lastDayQtr.ToString("yyyy-MM-dd") + sQuote;

                                                break;
                                            }

                                        case 3:
                                            {
                                                int dayOfYear = DatePart(DateInterval.Year, DateTime.Now.AddYears(s), FirstDayOfWeek.Sunday, FirstWeekOfYear.Jan1);
                                                DateTime firstDayQtr = Convert.ToDateTime(dayOfYear + "-07-01");
                                                DateTime lastDayQtr = Convert.ToDateTime(dayOfYear + "-09-30");
                                                if (DoNotSetValue == true)
                                                {
                                                    ReservedSearchString = ReservedSearchString.Replace(ReservedWordFilterValueAdvQuery, " " + sQuote + lastDayQtr.ToString("yyyy-MM-dd") + sQuote);
                                                    return ReservedSearchString;
                                                }

                                                ReservedSearchString = ReservedSearchString.Replace(ReservedWordFilterValueAdvQuery, " " + sQuote + lastDayQtr.ToString("yyyy-MM-dd") + sQuote);
                                                Parameter.Value = sQuote + lastDayQtr.ToString("yyyy-MM-dd") + sQuote;
                                                break;
                                            }

                                        case 4:
                                            {
                                                // "@4QUARTER1YEARSOUTENDDATE" on 2024-05-15 uses
                                                // 2025 and gives 2025-12-31.
                                                int dayOfYear = DatePart(DateInterval.Year, DateTime.Now.AddYears(s), FirstDayOfWeek.Sunday, FirstWeekOfYear.Jan1);
                                                DateTime firstDayQtr = Convert.ToDateTime(dayOfYear + "-10-01");
                                                DateTime lastDayQtr = Convert.ToDateTime(dayOfYear + "-12-31");
                                                if (DoNotSetValue == true)
                                                {
                                                    ReservedSearchString = ReservedSearchString.Replace(ReservedWordFilterValueAdvQuery, " " + sQuote + lastDayQtr.ToString("yyyy-MM-dd") + sQuote);
                                                    return ReservedSearchString;
                                                }

                                                ReservedSearchString = ReservedSearchString.Replace(ReservedWordFilterValueAdvQuery, " " + sQuote + lastDayQtr.ToString("yyyy-MM-dd") + sQuote);
                                                Parameter.Value = sQuote + lastDayQtr.ToString("yyyy-MM-dd") + sQuote;
                                                break;
                                            }
                                    }
                                }

                                break;
                        }

                        break;
                    // Length 52 holds the four digit-prefixed ENDDATE patterns for years and
                    // weeks. Index 37, the first letter after the digit groups, is Y or W, and the
                    // full comparisons pick the AGO or OUT form.
                    case 52:
                        switch (ReservedWordFilterValue[37])
                        {
                            case 'Y':
                                if (ReservedWordFilterValue == "@[0-9]?[0-9]?[0-9]?[0-9]?[0-9]?[0-9]?YEARSAGOENDDATE")
                                {
                                    DateTime a1 = default(DateTime);
                                    string s;
                                    {
                                        s = "";
                                        s = ReservedWordFilterValueAdvQuery.ToUpper().Replace("@", "");
                                        s = s.Replace("YEARSAGOENDDATE", "");
                                        s = "-" + s;
                                        int dayOfYear = DatePart(DateInterval.Year, today, FirstDayOfWeek.Sunday, FirstWeekOfYear.Jan1);
                                        DateTime firstDayQtr = Convert.ToDateTime(dayOfYear + Convert.ToInt32(s) + "-01-01");
                                        // Same year arithmetic as the STARTDATE branches, ending
                                        // on 31 December: "@1YEARSAGOENDDATE" on 2024-05-15 gives
                                        // 2023-12-31.
                                        a1 = Convert.ToDateTime(dayOfYear + Convert.ToInt32(s) + "-12-31");

                                        if (DoNotSetValue == true)
                                        {
                                            ReservedSearchString = ReservedSearchString.Replace(ReservedWordFilterValueAdvQuery, " " + sQuote + a1.ToString("yyyy-MM-dd") + sQuote);
                                            return ReservedSearchString;
                                        }

                                        ReservedSearchString = ReservedSearchString.Replace(ReservedWordFilterValueAdvQuery, " " + sQuote + a1.ToString("yyyy-MM-dd") + sQuote);
                                        Parameter.Value = sQuote + a1.ToString("yyyy-MM-dd") + sQuote;
                                    }
                                }

                                else if (ReservedWordFilterValue == "@[0-9]?[0-9]?[0-9]?[0-9]?[0-9]?[0-9]?YEARSOUTENDDATE")
                                {
                                    DateTime a1 = default(DateTime);
                                    string s;
                                    {
                                        s = "";
                                        s = ReservedWordFilterValueAdvQuery.ToUpper().Replace("@", "");
                                        s = s.Replace("YEARSOUTENDDATE", "");
                                        int dayOfYear = DatePart(DateInterval.Year, today, FirstDayOfWeek.Sunday, FirstWeekOfYear.Jan1);
                                        DateTime firstDayQtr = Convert.ToDateTime(dayOfYear + Convert.ToInt32(s) + "-01-01");
                                        // With no sign added, "@1YEARSOUTENDDATE" on 2024-05-15
                                        // gives 2025-12-31.
                                        a1 = Convert.ToDateTime(dayOfYear + Convert.ToInt32(s) + "-12-31");
                                        if (DoNotSetValue == true)
                                        {
                                            ReservedSearchString = ReservedSearchString.Replace(ReservedWordFilterValueAdvQuery, " " + sQuote + a1.ToString("yyyy-MM-dd") + sQuote);
                                            return ReservedSearchString;
                                        }

                                        ReservedSearchString = ReservedSearchString.Replace(ReservedWordFilterValueAdvQuery, " " + sQuote + a1.ToString("yyyy-MM-dd") + sQuote);
                                        Parameter.Value = sQuote + a1.ToString("yyyy-MM-dd") + sQuote;
                                    }
                                }

                                break;
                            case 'W':
                                if (ReservedWordFilterValue == "@[0-9]?[0-9]?[0-9]?[0-9]?[0-9]?[0-9]?WEEKSAGOENDDATE")
                                {
                                    string s = "";
                                    s = ReservedWordFilterValueAdvQuery.ToUpper().Replace("@", "");
                                    s = s.Replace("WEEKSAGOENDDATE", "");
                                    s = "-" + s;
                                    GetFirstDayOfWeek(today.AddDays(Convert.ToInt32(s) * 7));
                                    // The date n weeks back is moved forward to its Saturday:
                                    // "@1WEEKSAGOENDDATE" on Wednesday 2024-05-15 goes to
                                    // 2024-05-08 and then 2024-05-11.
                                    DateTime a1 = GetLastDayOfWeek(today.AddDays(Convert.ToInt32(s) * 7));
                                    if (DoNotSetValue == true)
                                    {
                                        ReservedSearchString = ReservedSearchString.Replace(ReservedWordFilterValueAdvQuery, " " + sQuote + a1.ToString("yyyy-MM-dd") + sQuote);
                                        return ReservedSearchString;
                                    }

                                    ReservedSearchString = ReservedSearchString.Replace(ReservedWordFilterValueAdvQuery, " " + sQuote + a1.ToString("yyyy-MM-dd") + sQuote);
                                    Parameter.Value = sQuote + a1.ToString("yyyy-MM-dd") + sQuote;
                                }

                                else if (ReservedWordFilterValue == "@[0-9]?[0-9]?[0-9]?[0-9]?[0-9]?[0-9]?WEEKSOUTENDDATE")
                                {
                                    string s = "";
                                    s = ReservedWordFilterValueAdvQuery.ToUpper().Replace("@", "");
                                    s = s.Replace("WEEKSOUTENDDATE", "");
                                    GetFirstDayOfWeek(today.AddDays(Convert.ToInt32(s) * 7));
                                    // "@1WEEKSOUTENDDATE" on 2024-05-15 goes to 2024-05-22 and
                                    // then to Saturday 2024-05-25.
                                    DateTime a1 = GetLastDayOfWeek(today.AddDays(Convert.ToInt32(s) * 7));
                                    if (DoNotSetValue == true)
                                    {
                                        ReservedSearchString = ReservedSearchString.Replace(ReservedWordFilterValueAdvQuery, " " + sQuote + a1.ToString("yyyy-MM-dd") + sQuote);
                                        return ReservedSearchString;
                                    }

                                    ReservedSearchString = ReservedSearchString.Replace(ReservedWordFilterValueAdvQuery, " " + sQuote + a1.ToString("yyyy-MM-dd") + sQuote);
                                    Parameter.Value = sQuote + a1.ToString("yyyy-MM-dd") + sQuote;
                                }

                                break;
                        }

                        break;
                    // Length 55 holds the two month STARTDATE patterns; index 43 is the A of
                    // MONTHSAGO or the O of MONTHSOUT.
                    case 55:
                        switch (ReservedWordFilterValue[43])
                        {
                            case 'A':
                                if (ReservedWordFilterValue == "@[0-9]?[0-9]?[0-9]?[0-9]?[0-9]?[0-9]?MONTHSAGOSTARTDATE")
                                {
                                    DateTime a = default(DateTime);
                                    string s = "";
                                    s = ReservedWordFilterValueAdvQuery.ToUpper().Replace("@", "");
                                    s = s.Replace("MONTHSAGOSTARTDATE", "");
                                    // Day 1 of this month is shifted back n months, and because
                                    // the day is already 1 AddMonths never has to clip it:
                                    // "@2MONTHSAGOSTARTDATE" on 2024-05-15 gives 2024-03-01.
                                    a = GetFirstDayOfMonth(today).AddMonths(-Convert.ToInt32(s));
                                    DateTime lfma = GetLastDayOfMonth(today).AddMonths(-Convert.ToInt32(s));
                                    if (DoNotSetValue == true)
                                    {
                                        ReservedSearchString = ReservedSearchString.Replace(ReservedWordFilterValueAdvQuery, " " + sQuote + a.ToString("yyyy-MM-dd") + sQuote);
                                        return ReservedSearchString;
                                    }

                                    ReservedSearchString = ReservedSearchString.Replace(ReservedWordFilterValueAdvQuery, " " + sQuote + a.ToString("yyyy-MM-dd") + sQuote);
                                    Parameter.Value = sQuote + a.ToString("yyyy-MM-dd") + sQuote;
                                }

                                break;
                            case 'O':
                                if (ReservedWordFilterValue == "@[0-9]?[0-9]?[0-9]?[0-9]?[0-9]?[0-9]?MONTHSOUTSTARTDATE")
                                {
                                    DateTime a = default(DateTime);
                                    string s = "";
                                    s = ReservedWordFilterValueAdvQuery.ToUpper().Replace("@", "");
                                    s = s.Replace("MONTHSOUTSTARTDATE", "");
                                    // "@2MONTHSOUTSTARTDATE" on 2024-05-15 gives 2024-07-01.
                                    a = GetFirstDayOfMonth(today).AddMonths(Convert.ToInt32(s));
                                    DateTime lfma = GetLastDayOfMonth(today).AddMonths(Convert.ToInt32(s));
                                    if (DoNotSetValue == true)
                                    {
                                        ReservedSearchString = ReservedSearchString.Replace(ReservedWordFilterValueAdvQuery, " " + sQuote + a.ToString("yyyy-MM-dd") + sQuote);
                                        return ReservedSearchString;
                                    }

                                    ReservedSearchString = ReservedSearchString.Replace(ReservedWordFilterValueAdvQuery, " " + sQuote + a.ToString("yyyy-MM-dd") + sQuote);
                                    Parameter.Value = sQuote + a.ToString("yyyy-MM-dd") + sQuote;
                                }

                                break;
                        }

                        break;
                    // Length 53 holds the two month ENDDATE patterns, with the same index-43
                    // split.
                    case 53:
                        switch (ReservedWordFilterValue[43])
                        {
                            case 'A':
                                if (ReservedWordFilterValue == "@[0-9]?[0-9]?[0-9]?[0-9]?[0-9]?[0-9]?MONTHSAGOENDDATE")
                                {
                                    string s = "";
                                    s = ReservedWordFilterValueAdvQuery.ToUpper().Replace("@", "");
                                    s = s.Replace("MONTHSAGOENDDATE", "");
                                    GetFirstDayOfMonth(today).AddMonths(-Convert.ToInt32(s));
                                    // Today is shifted with AddMonths and then moved to the last
                                    // day of that month. On 2024-05-31, going back 3 months gives
                                    // 2024-02-29.
                                    DateTime lfma = GetLastDayOfMonth(today.AddMonths(-Convert.ToInt32(s)));
                                    if (DoNotSetValue == true)
                                    {
                                        ReservedSearchString = ReservedSearchString.Replace(ReservedWordFilterValueAdvQuery, " " + sQuote + lfma.ToString("yyyy-MM-dd") + sQuote);
                                        return ReservedSearchString;
                                    }

                                    ReservedSearchString = ReservedSearchString.Replace(ReservedWordFilterValueAdvQuery, " " + sQuote + lfma.ToString("yyyy-MM-dd") + sQuote);
                                    Parameter.Value = sQuote + lfma.ToString("yyyy-MM-dd") + sQuote;
                                }

                                break;
                            case 'O':
                                if (ReservedWordFilterValue == "@[0-9]?[0-9]?[0-9]?[0-9]?[0-9]?[0-9]?MONTHSOUTENDDATE")
                                {
                                    string s = "";
                                    s = ReservedWordFilterValueAdvQuery.ToUpper().Replace("@", "");
                                    s = s.Replace("MONTHSOUTENDDATE", "");
                                    GetFirstDayOfMonth(today).AddMonths(Convert.ToInt32(s));
                                    // Shifting today first and then taking that month's last day
                                    // gives the right end even late in a month.
                                    // "@1MONTHSOUTENDDATE" on 2024-05-31 goes to 2024-06-30 and
                                    // stays there; on 2024-05-15 it goes to 2024-06-15 and then
                                    // 2024-06-30.
                                    DateTime lfma = GetLastDayOfMonth(today.AddMonths(Convert.ToInt32(s)));
                                    if (DoNotSetValue == true)
                                    {
                                        ReservedSearchString = ReservedSearchString.Replace(ReservedWordFilterValueAdvQuery, " " + sQuote + lfma.ToString("yyyy-MM-dd") + sQuote);
                                        return ReservedSearchString;
                                    }

                                    ReservedSearchString = ReservedSearchString.Replace(ReservedWordFilterValueAdvQuery, " " + sQuote + lfma.ToString("yyyy-MM-dd") + sQuote);
                                    Parameter.Value = sQuote + lfma.ToString("yyyy-MM-dd") + sQuote;
                                }

                                break;
                        }

                        break;
                    // Length 50 holds the two @TODAY year patterns; index 47 is the A of YEARSAGO
                    // or the O of YEARSOUT.
                    case 50:
                        switch (ReservedWordFilterValue[47])
                        {
                            case 'A':
                                if (ReservedWordFilterValue == "@TODAY[0-9]?[0-9]?[0-9]?[0-9]?[0-9]?[0-9]?YEARSAGO")
                                {
                                    string s = "";
                                    // Removing "@TODAY" from the upper-cased match leaves the
                                    // count and suffix, so "@Today1YearsAgo" works as well as the
                                    // upper-case form.
                                    s = ReservedWordFilterValueAdvQuery.ToUpper().Replace("@TODAY", "");
                                    s = s.Replace("YEARSAGO", "");
                                    s = "-" + s;
                                    if (DoNotSetValue == true)
                                    {
                                        // AddYears keeps month and day, except that 29 February
                                        // becomes 28 February in a non-leap year: on 2024-02-29
                                        // "@TODAY1YEARSAGO" gives 2023-02-28. An offset leaving
                                        // years 1 to 9999 makes AddYears throw an
                                        // ArgumentOutOfRangeException.
                                        ReservedSearchString = ReservedSearchString.Replace(ReservedWordFilterValueAdvQuery, " " + sQuote + today.AddYears(Convert.ToInt32(s)).ToString("yyyy-MM-dd") + sQuote);
                                        return ReservedSearchString;
                                    }

                                    ReservedSearchString = ReservedSearchString.Replace(ReservedWordFilterValueAdvQuery, " " + sQuote + today.AddYears(Convert.ToInt32(s)).ToString("yyyy-MM-dd") + sQuote);
                                    Parameter.Value = sQuote + today.AddYears(Convert.ToInt32(s)).ToString("yyyy-MM-dd") + sQuote;
                                }

                                break;
                            case 'O':
                                if (ReservedWordFilterValue == "@TODAY[0-9]?[0-9]?[0-9]?[0-9]?[0-9]?[0-9]?YEARSOUT")
                                {
                                    string s = "";
                                    s = ReservedWordFilterValueAdvQuery.ToUpper().Replace("@TODAY", "");
                                    s = s.Replace("YEARSOUT", "");
                                    if (DoNotSetValue == true)
                                    {
                                        // "@TODAY2YEARSOUT" on 2024-05-15 gives 2026-05-15.
                                        ReservedSearchString = ReservedSearchString.Replace(ReservedWordFilterValueAdvQuery, " " + sQuote + today.AddYears(Convert.ToInt32(s)).ToString("yyyy-MM-dd") + sQuote);
                                        return ReservedSearchString;
                                    }

                                    ReservedSearchString = ReservedSearchString.Replace(ReservedWordFilterValueAdvQuery, " " + sQuote + today.AddYears(Convert.ToInt32(s)).ToString("yyyy-MM-dd") + sQuote);
                                    Parameter.Value = sQuote + today.AddYears(Convert.ToInt32(s)).ToString("yyyy-MM-dd") + sQuote;
                                }

                                break;
                        }

                        break;
                    case 18:
                        switch (ReservedWordFilterValue)
                        {
                            case "@FIRSTDAYTHISMONTH":
                                {
                                    // On 2024-05-15 this is 2024-05-01.
                                    var A = new DateTime(today.Year, today.Month, 1);
                                    if (DoNotSetValue == true)
                                    {
                                        ReservedSearchString = ReservedSearchString.Replace(ReservedWordFilterValueAdvQuery, " " + sQuote + A.ToString("yyyy-MM-dd") + sQuote);
                                        return ReservedSearchString;
                                    }

                                    ReservedSearchString = ReservedSearchString.Replace(ReservedWordFilterValueAdvQuery, " " + sQuote + A.ToString("yyyy-MM-dd") + sQuote);
                                    // The text and the Parameter both get an ISO date.
                                    Parameter.Value = sQuote + A.ToString("yyyy-MM-dd") + sQuote;
                                    break;
                                }
                        }

                        break;
                    case 17:
                        switch (ReservedWordFilterValue)
                        {
                            case "@LASTDAYTHISMONTH":
                                {
                                    var A = new DateTime(today.Year, today.Month, 1);
                                    // Day 1 of next month minus one day: 2024-05-31 for any date
                                    // in May 2024, and 2024-02-29 in February 2024.
                                    A = A.AddMonths(1).AddDays(-1);
                                    if (DoNotSetValue == true)
                                    {
                                        ReservedSearchString = ReservedSearchString.Replace(ReservedWordFilterValueAdvQuery, " " + sQuote + A.ToString("yyyy-MM-dd") + sQuote);
                                        return ReservedSearchString;
                                    }

                                    ReservedSearchString = ReservedSearchString.Replace(ReservedWordFilterValueAdvQuery, " " + sQuote + A.ToString("yyyy-MM-dd") + sQuote);
                                    Parameter.Value = sQuote + A.ToString("yyyy-MM-dd") + sQuote;
                                    break;
                                }
                        }

                        break;
                    case 5:
                        if (ReservedWordFilterValue == "@DATE")
                        {
                            if (DoNotSetValue == true)
                            {
                                // today has no time part, so this is the bare date, 2024-05-15 on
                                // that day.
                                ReservedSearchString = ReservedSearchString.Replace(ReservedWordFilterValueAdvQuery, " " + sQuote + today.ToString("yyyy-MM-dd") + sQuote);
                                return ReservedSearchString;
                            }

                            ReservedSearchString = ReservedSearchString.Replace(ReservedWordFilterValueAdvQuery, " " + sQuote + today.ToString("yyyy-MM-dd") + sQuote);
                            Parameter.Value = sQuote + today.ToString("yyyy-MM-dd") + sQuote;
                        }

                        break;

                    case 19:
                        {
                            if (ReservedWordFilterValue == "@LASTDAYOFLASTMONTH")
                            {
                                // Last month's last day. 2024-05-15 steps back to 2024-04-15 and
                                // gives 2024-04-30. On 2024-03-31 AddMonths(-1) clips to
                                // 2024-02-29, which is already the end of February.
                                var A = GetLastDayOfMonth(today.AddMonths(-1));
                                A.ToString("yyyy-MM-dd");
                                if (DoNotSetValue == true)
                                {
                                    ReservedSearchString = ReservedSearchString.Replace(ReservedWordFilterValueAdvQuery, " " + sQuote + A.ToString("yyyy-MM-dd") + sQuote);
                                    return ReservedSearchString;
                                }

                                ReservedSearchString = ReservedSearchString.Replace(ReservedWordFilterValueAdvQuery, " " + sQuote + A.ToString("yyyy-MM-dd") + sQuote);
                                Parameter.Value = sQuote + A.ToString("yyyy-MM-dd") + sQuote;
                            }
                            break;
                        }

                    case 9:
                        switch (ReservedWordFilterValue)
                        {
                            case "@USERNAME":
                                if (DoNotSetValue == true)
                                {
                                    // Environment.UserName is the account the process runs under,
                                    // not the signed-in user that @WRUSERNAME reads. It is placed
                                    // as " 'name' ", with a space on both sides, and Parameter
                                    // gets the bare name.
                                    ReservedSearchString = ReservedSearchString.Replace(ReservedWordFilterValueAdvQuery, " " + sQuote + Environment.UserName + "' ");
                                    return ReservedSearchString;
                                }

                                ReservedSearchString = ReservedSearchString.Replace(ReservedWordFilterValueAdvQuery, " " + sQuote + Environment.UserName + "' ");
                                Parameter.Value = Environment.UserName;
                                break;
                        }

                        break;
                    case 12:
                        switch (ReservedWordFilterValue)
                        {
                            case "@WORKSTATION":
                                if (DoNotSetValue == true)
                                {
                                    // Environment.MachineName is quoted with no spaces around it;
                                    // Parameter gets it unquoted.
                                    ReservedSearchString = ReservedSearchString.Replace(ReservedWordFilterValueAdvQuery, sQuote + Environment.MachineName + sQuote);
                                    return ReservedSearchString;
                                }

                                ReservedSearchString = ReservedSearchString.Replace(ReservedWordFilterValueAdvQuery, sQuote + Environment.MachineName + sQuote);
                                Parameter.Value = Environment.MachineName;
                                break;
                        }

                        break;
                    case 8:
                        // Length 8 has only @WREMAIL.
                        if (ReservedWordFilterValue == "@WREMAIL")
                        {
                            if (userManager == null)
                                return ReservedSearchString;

                            var user = userManager.FindByIdAsync(currentUserID).GetAwaiter().GetResult();

                            if (DoNotSetValue == true)
                            {
                                // Same form as @WRUSERNAME: no surrounding quotes, each quote
                                // doubled and a null email treated as empty. Parameter gets the
                                // email unchanged, null included.
                                ReservedSearchString = ReservedSearchString.Replace(ReservedWordFilterValueAdvQuery, (user.Email ?? "").Replace(sQuote, sQuote + sQuote));
                                return ReservedSearchString;
                            }

                            ReservedSearchString = ReservedSearchString.Replace(ReservedWordFilterValueAdvQuery, (user.Email ?? "").Replace(sQuote, sQuote + sQuote));
                            Parameter.Value = user.Email;
                        }

                        break;
                    case 20:
                        {
                            if (ReservedWordFilterValue == "@WRCONNECTIONPROFILE")
                            {
                                if (DoNotSetValue == true)
                                {
                                    // ConName comes from the thread-static property that this
                                    // thread's most recent constructor call set.
                                    ReservedSearchString = ReservedSearchString.Replace(ReservedWordFilterValueAdvQuery, sQuote + ConName + sQuote);
                                    return ReservedSearchString;
                                }

                                ReservedSearchString = ReservedSearchString.Replace(ReservedWordFilterValueAdvQuery, sQuote + ConName + sQuote);
                                // Parameter receives ConName without quotes; it is null when this
                                // thread's last constructor call passed no connection profile
                                // name.
                                Parameter.Value = ConName;
                            }

                            break;
                        }

                    case 13:
                        {

                            if (ReservedWordFilterValue == "@WRREPORTNAME")
                            {

                                if (DoNotSetValue == true)
                                {
                                    // ReportName comes from the thread-static property that this
                                    // thread's most recent constructor call set.
                                    ReservedSearchString = ReservedSearchString.Replace(ReservedWordFilterValueAdvQuery, sQuote + ReportName + sQuote);
                                    return ReservedSearchString;
                                }

                                ReservedSearchString = ReservedSearchString.Replace(ReservedWordFilterValueAdvQuery, sQuote + ReportName + sQuote);
                                // As for the connection profile, Parameter gets ReportName
                                // unquoted and possibly null.
                                Parameter.Value = ReportName;
                            }
                            break;
                        }
                }

            // Reached after a branch ran with DoNotSetValue false, or when no branch matched; in
            // the second case the input comes back as passed.
            return ReservedSearchString;
        }


    }
}
