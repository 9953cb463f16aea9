#pragma warning disable CA1416
using System;
using System.Data.Common;
using System.Linq;
using System.Linq.Dynamic.Core;
using Microsoft.AspNetCore.Http;
using Microsoft.VisualBasic;
using NorvaVel.Reports.Core.Interfaces;
using NorvaVel.Reports.Core.Models;
using NorvaVel.Reports.Core.Models.Views;
using NorvaVel.Reports.Core.Models.Tables;
using Newtonsoft.Json;
using NorvaVel.Reports.Core.Models.Parameters;
using Microsoft.AspNetCore.Identity;
using Microsoft.EntityFrameworkCore;
using NorvaVel.Reports.Database;
using Microsoft.Extensions.Logging;
using DevExpress.XtraPrinting;
using DevExpress.XtraReports.UI;
using System.Globalization;
using System.Security.Claims;

namespace NorvaVel.Reports.Services
{
    public partial class ViewService : IView
    {
        ///////////////////////////////////////////////////////////////////////////////
        // This function will handle processing our reserved words
        ///////////////////////////////////////////////////////////////////////////////
        String ProcessReservedWord(ViewInfo report, String Value, String Field, String Op, String Table, String FieldName)
        {


            // Read once and shared by most blocks below; the @DATE, quarter and day-of-month
            // blocks read DateTime.Now again themselves rather than using this value.
            DateTime _date = DateTime.Now;

            // Used only by the branches that format with "d", which for en-US gives month/day/year
            // short-date text without leading zeros (M/d/yyyy); branches that call ToString() with
            // no arguments do not use it.
            CultureInfo ci = new CultureInfo("en-US");

            // Chooses the date text for every pair of branches below: true gives ISO 'yyyy-MM-dd',
            // false gives the en-US short date or the culture default. It is a local set here
            // rather than a parameter, so changing the output format means changing this line.
            bool useDBDFormat = true;

            // Wrapped around each generated date so it lands in the output as a quoted literal,
            // for example Field <op> 'yyyy-MM-dd'. Values handed to ProcessValue do not get this
            // quote from here.
            string delim = "'";

            // Tested first and with Contains on the uppercased text, so @date in any case and
            // anywhere in Value triggers it. The later tokens such as ...STARTDATE never have @
            // directly before DATE, so this early test does not capture them.
            if (Value.ToUpper().Contains("@DATE"))
            {
                // Every date block repeats this same split: the true branch emits the ISO form,
                // the else branch the culture-specific form.
                if (useDBDFormat == true)
                {
                    // Uses a fresh DateTime.Now and keeps only its date part, giving Field, the
                    // operator text for Op, and the quoted day, separated by single spaces.
                    Value = delim + DateTime.Now.ToString("yyyy-MM-dd") + delim;
                    return Field + " " + ReturnOperator(Op) + " " + Value;
                }
                else
                {
                    // Same condition with the date written as an en-US short date, still inside
                    // single quotes.
                    Value = delim + DateTime.Now.ToString("d", ci) + delim;
                    return Field + " " + ReturnOperator(Op) + " " + Value;
                }
            }

            // Whole current month as a range. @FIRSTDAYTHISMONTH and @LASTDAYTHISMONTH do not
            // contain the text @THISMONTH, because their @ is followed by FIRSTDAY or LASTDAY, so
            // they pass through to their own blocks.
            if (Value.ToUpper().Contains("@THISMONTH"))
            {
                DateTime _fromTMDate = ReservedWords.GetFirstDayOfMonth(_date);
                DateTime _toTMDate = ReservedWords.GetLastDayOfMonth(_date);

                // Both bounds are formatted up front for the ISO branch; the else branch formats
                // them again with ci.
                string newTMFromDate = _fromTMDate.ToString("yyyy-MM-dd");
                string newTMToDate = _toTMDate.ToString("yyyy-MM-dd");
                if (useDBDFormat == true)
                {
                    // Range words ignore Op and always emit an inclusive >= and <= pair. The outer
                    // parentheses keep the two comparisons together if the caller combines this
                    // text with other conditions using AND or OR.
                    return "(" + Field + " >= " + delim + newTMFromDate + delim + " AND " + Field + " <= " + delim + newTMToDate + delim + ")";
                }
                else
                {
                    return "(" + Field + " >= " + delim + _fromTMDate.ToString("d", ci) + delim + " AND " + Field + " <= " + delim + _toTMDate.ToString("d", ci) + delim + ")";
                }
            }

            if (Value.ToUpper().Contains("@LASTMONTH"))
            {
                // The start is this month's first day shifted back one month, while the end is the
                // helper applied to a date already moved into last month. AddMonths clamps the
                // day, so _date.AddMonths(-1) stays inside the previous month even from day 31,
                // and the helper then sees that month's own length. Shifting a month-end instead
                // would not: day 30 of a 30-day month moved into a 31-day month stays day 30.
                DateTime _fromLMDate = ReservedWords.GetFirstDayOfMonth(_date).AddMonths(-1);
                DateTime _toLMDate = ReservedWords.GetLastDayOfMonth(_date.AddMonths(-1));

                string newLMFromDate = _fromLMDate.ToString("yyyy-MM-dd");
                string newLMToDate = _toLMDate.ToString("yyyy-MM-dd");
                if (useDBDFormat == true)
                {
                    // Same inclusive range shape as @THISMONTH, one month earlier.
                    return "(" + Field + " >= " + delim + newLMFromDate + delim + " AND " + Field + " <= " + delim + newLMToDate + delim + ")";
                }
                else
                {
                    return "(" + Field + " >= " + delim + _fromLMDate.ToString("d", ci) + delim + " AND " + Field + " <= " + delim + _toLMDate.ToString("d", ci) + delim + ")";
                }
            }

            // Must stay ahead of the generic LASTDAY and MONTHS blocks. Day 1 is built directly
            // from _date's year and month, so day 17 of month 5 gives day 1 of month 5.
            if (Value.ToUpper().Contains("@FIRSTDAYTHISMONTH"))
            {
                // Constructing the date rather than calling a helper means the time of day is
                // dropped and the result is exactly midnight on day 1.
                DateTime _firstDayDate = new DateTime(_date.Year, _date.Month, 1);
                if (useDBDFormat == true)
                {
                    Value = delim + _firstDayDate.ToString("yyyy-MM-dd") + delim;
                    return Field + " " + ReturnOperator(Op) + " " + Value;
                }
                else
                {
                    Value = delim + _firstDayDate.ToString("d", ci) + delim;
                    return Field + " " + ReturnOperator(Op) + " " + Value;
                }
            }

            if (Value.ToUpper().Contains("@LASTDAYTHISMONTH"))
            {
                // Starts from day 1 of the current month so the month arithmetic on the next line
                // can never clamp.
                DateTime _lastDayDate = new DateTime(_date.Year, _date.Month, 1);
                // One month forward and one day back gives the month's last day: in month 2 of a
                // leap year, day 1 of month 3 minus a day is day 29 of month 2; in month 4 it
                // gives day 30.
                _lastDayDate = _lastDayDate.AddMonths(1).AddDays(-1);
                if (useDBDFormat == true)
                {
                    Value = delim + _lastDayDate.ToString("yyyy-MM-dd") + delim;
                    // Emits a single quoted date joined by the operator for Op, unlike the range
                    // words above.
                    return Field + " " + ReturnOperator(Op) + " " + Value;
                }
                else
                {
                    Value = delim + _lastDayDate.ToString("d", ci) + delim;
                    return Field + " " + ReturnOperator(Op) + " " + Value;
                }
            }

            // Matches @LASTDAY<n>MONTHSOUT. It must come before the @<d>DAY<n>MONTHSOUT block and
            // the plain @<n>MONTHSOUT block, because this text also starts with @, contains DAY
            // and ends with MONTHSOUT and would be parsed wrongly there.
            if (Value.StartsWith("@") && Value.ToUpper().Contains("LASTDAY") && Value.ToUpper().Contains("MONTHSOUT"))
            {
                // Replace removes every occurrence, so stripping @, then LASTDAY, then MONTHSOUT
                // from @LASTDAY2MONTHSOUT leaves just "2".
                var _rvLastDayMonthsOut = Value.ToUpper().Replace("@", "");
                _rvLastDayMonthsOut = _rvLastDayMonthsOut.Replace("LASTDAY", "");
                _rvLastDayMonthsOut = _rvLastDayMonthsOut.Replace("MONTHSOUT", "");
                // Day 1 of the current month is the base, so adding months to it never clamps.
                var _rvLastDayMonthsOutDate = new DateTime(_date.Year, _date.Month, 1);
                // A count that IsNumeric rejects skips the date arithmetic and sends the raw token
                // to ProcessValue in the else branch.
                if (Information.IsNumeric(_rvLastDayMonthsOut))
                {
                    // Adds n+1 months and steps back one day, giving the last day of the month n
                    // months ahead. With n = 2 in month 5, day 1 of month 8 minus a day is the
                    // last day of month 7; with n = 0 it is the last day of the current month.
                    _rvLastDayMonthsOutDate = _rvLastDayMonthsOutDate.AddMonths(Int32.Parse(_rvLastDayMonthsOut) + 1).AddDays(-1);
                    if (useDBDFormat == true)
                    {
                        Value = delim + _rvLastDayMonthsOutDate.ToString("yyyy-MM-dd") + delim;
                        return Field + " " + ReturnOperator(Op) + " " + Value;
                    }
                    else
                    {
                        Value = delim + _rvLastDayMonthsOutDate.ToString("d", ci) + delim;
                        return Field + " " + ReturnOperator(Op) + " " + Value;
                    }
                }
                else
                {
                    // Fallback used across the file: Field and the operator for Op are still
                    // written, but the right-hand side is whatever ProcessValue makes of the
                    // untouched Value.
                    return Field + " " + ReturnOperator(Op) + " " + ProcessValue(report, Value, Op, Table, FieldName, true);
                }
            }


            // Matches @LASTDAY<n>MONTHSAGO. Like the MONTHSOUT form it must run before the
            // @<d>DAY<n>MONTHSAGO and @<n>MONTHSAGO blocks, whose tests this text would also pass.
            if (Value.StartsWith("@") && Value.ToUpper().Contains("LASTDAY") && Value.ToUpper().Contains("MONTHSAGO"))
            {
                var _rvLastDayMonthsAgo = Value.ToUpper().Replace("@", "");
                _rvLastDayMonthsAgo = _rvLastDayMonthsAgo.Replace("LASTDAY", "");
                _rvLastDayMonthsAgo = _rvLastDayMonthsAgo.Replace("MONTHSAGO", "");
                var _rvLastDayMonthsAgoDate = new DateTime(_date.Year, _date.Month, 1);
                // The stripped text here is the month count with no sign added; the sign is
                // applied in the arithmetic below instead.
                if (Information.IsNumeric(_rvLastDayMonthsAgo))
                {
                    // Moves -(n-1) months from day 1 and steps back a day, giving the last day of
                    // the month n months back. n = 1 gives AddMonths(0), so day 1 of this month
                    // minus a day is the end of last month; n = 2 in month 5 gives day 1 of month
                    // 4 minus a day, the last day of month 3.
                    _rvLastDayMonthsAgoDate = _rvLastDayMonthsAgoDate.AddMonths((Int32.Parse(_rvLastDayMonthsAgo) - 1) * -1).AddDays(-1);
                    if (useDBDFormat == true)
                    {
                        Value = delim + _rvLastDayMonthsAgoDate.ToString("yyyy-MM-dd") + delim;
                        return Field + " " + ReturnOperator(Op) + " " + Value;
                    }
                    else
                    {
                        Value = delim + _rvLastDayMonthsAgoDate.ToString("d", ci) + delim;
                        return Field + " " + ReturnOperator(Op) + " " + Value;
                    }
                }
                else
                {
                    // Non-numeric count after stripping, so the token goes to ProcessValue
                    // unchanged.
                    return Field + " " + ReturnOperator(Op) + " " + ProcessValue(report, Value, Op, Table, FieldName, true);
                }
            }

            // Matches @TODAY<n>MONTHSAGO, a single date n months before now. It must precede the
            // @<d>DAY<n>MONTHSAGO block, since this text also starts with @, contains DAY (inside
            // TODAY) and ends with MONTHSAGO.
            if (Value.ToUpper().StartsWith("@TODAY") && Value.ToUpper().Contains("MONTHSAGO"))
            {
                var _rvTodayMonthsAgo = Value.ToUpper().Replace("@TODAY", "");
                _rvTodayMonthsAgo = _rvTodayMonthsAgo.Replace("MONTHSAGO", "");
                // The minus sign is added after stripping so the same string is both tested and
                // parsed as a negative count: "3" becomes "-3".
                _rvTodayMonthsAgo = "-" + _rvTodayMonthsAgo;
                if (Information.IsNumeric(_rvTodayMonthsAgo))
                {
                    if (useDBDFormat == true)
                    {
                        // AddMonths keeps the day of month where it can and clamps otherwise, so
                        // day 31 moved three months back into a 30-day month gives day 30; only
                        // the date part reaches the output.
                        Value = delim + _date.AddMonths(Int32.Parse(_rvTodayMonthsAgo)).ToString("yyyy-MM-dd") + delim;
                        return Field + " " + ReturnOperator(Op) + " " + Value;
                    }
                    else
                    {
                        Value = delim + _date.AddMonths(Int32.Parse(_rvTodayMonthsAgo)).ToString("d", ci) + delim;
                        return Field + " " + ReturnOperator(Op) + " " + Value;
                    }
                }
                else
                {
                    // Falls back to ProcessValue when the stripped text, with its added minus
                    // sign, is not numeric.
                    return Field + " " + ReturnOperator(Op) + " " + ProcessValue(report, Value, Op, Table, FieldName, true);
                }
            }

            // Matches @TODAY<n>MONTHSOUT; no sign is added, so the count is used as written and
            // @TODAY2MONTHSOUT moves two months ahead.
            if (Value.ToUpper().StartsWith("@TODAY") && Value.ToUpper().Contains("MONTHSOUT"))
            {
                var _rvTodayMonthsAgo = Value.ToUpper().Replace("@TODAY", "");
                _rvTodayMonthsAgo = _rvTodayMonthsAgo.Replace("MONTHSOUT", "");
                // Here the stripped text is tested as is; a count written with its own minus sign
                // passes and moves the date backward.
                if (Information.IsNumeric(_rvTodayMonthsAgo))
                {
                    if (useDBDFormat == true)
                    {
                        // Same clamping rule as the MONTHSAGO form, applied forward.
                        Value = delim + _date.AddMonths(Int32.Parse(_rvTodayMonthsAgo)).ToString("yyyy-MM-dd") + delim;
                        return Field + " " + ReturnOperator(Op) + " " + Value;
                    }
                    else
                    {
                        Value = delim + _date.AddMonths(Int32.Parse(_rvTodayMonthsAgo)).ToString("d", ci) + delim;
                        return Field + " " + ReturnOperator(Op) + " " + Value;
                    }
                }
                else
                {
                    // Non-numeric count, so the token is handed to ProcessValue.
                    return Field + " " + ReturnOperator(Op) + " " + ProcessValue(report, Value, Op, Table, FieldName, true);
                }
            }



            // Next month as a range: the same construction as @LASTMONTH moved forward one month.
            if (Value.ToUpper().Contains("@NEXTMONTH"))
            {
                // As with @LASTMONTH, the start is shifted after the helper call and the end is
                // taken from a date already inside next month, so the end follows that month's own
                // length.
                DateTime _fromNMDate = ReservedWords.GetFirstDayOfMonth(_date).AddMonths(1);
                DateTime _toNMDate = ReservedWords.GetLastDayOfMonth(_date.AddMonths(1));

                string newNMFromDate = _fromNMDate.ToString("yyyy-MM-dd");
                string newNMToDate = _toNMDate.ToString("yyyy-MM-dd");
                if (useDBDFormat == true)
                {
                    // Inclusive range for next month; Op plays no part.
                    return "(" + Field + " >= " + delim + newNMFromDate + delim + " AND " + Field + " <= " + delim + newNMToDate + delim + ")";
                }
                else
                {
                    return "(" + Field + " >= " + delim + _fromNMDate.ToString("d", ci) + delim + " AND " + Field + " <= " + delim + _toNMDate.ToString("d", ci) + delim + ")";
                }
            }

            // Whole current year as a range, with both bounds from the ReservedWords year helpers.
            if (Value.ToUpper().Contains("@THISYEAR"))
            {
                DateTime _fromTYDate = ReservedWords.GetFirstDayOfYear(_date);
                DateTime _toTYDate = ReservedWords.GetLastDayOfYear(_date);

                string newTYFromDate = _fromTYDate.ToString("yyyy-MM-dd");
                string newTYToDate = _toTYDate.ToString("yyyy-MM-dd");
                if (useDBDFormat == true)
                {
                    // Op is ignored here as in every range word.
                    return "(" + Field + " >= " + delim + newTYFromDate + delim + " AND " + Field + " <= " + delim + newTYToDate + delim + ")";
                }
                else
                {
                    return "(" + Field + " >= " + delim + _fromTYDate.ToString("d", ci) + delim + " AND " + Field + " <= " + delim + _toTYDate.ToString("d", ci) + delim + ")";
                }
            }

            //'////////////////////////////////////////////////////////////////////////////
            //'/// @xDayxMonthsAgo (eg @2Day1MonthsAgo)
            //'////////////////////////////////////////////////////////////////////////////
            if (Value.ToUpper().StartsWith("@") && Value.ToUpper().EndsWith("MONTHSAGO") && Value.ToUpper().Contains("DAY"))
            {
                // Handles @<day>DAY<n>MONTHSAGO, for example @2DAY1MONTHSAGO. The earlier @LASTDAY
                // and @TODAY month blocks must stay ahead of this one, because their tokens also
                // start with @, contain DAY and end with MONTHSAGO.
                var _rvDaysMonthsAgoDate = new DateTime();
                // Splits the uppercased text on DAY with no limit: @2DAY1MONTHSAGO gives ["@2",
                // "1MONTHSAGO"], with the day in index 0 and the month count in index 1.
                var _rvDaysMonthsAgo = Strings.Split(Value.ToUpper(), "DAY", -1, CompareMethod.Binary);
                // Removing MONTHSAGO from "1MONTHSAGO" leaves "1".
                var _months = _rvDaysMonthsAgo[1].Replace("MONTHSAGO", "");
                // The test passes when either part is numeric; the month part then goes straight
                // to Convert.ToInt32, and the day part is checked only by the IsDate test below.
                if (Information.IsNumeric(_months) || Information.IsNumeric(_rvDaysMonthsAgo[0].Replace("@", "")))
                {
                    // Negates the month count, so @2DAY1MONTHSAGO moves a fresh DateTime.Now back
                    // one month before the day is replaced.
                    var _months2 = Convert.ToInt32( _months) * -1;
                    _rvDaysMonthsAgoDate = DateTime.Now.AddMonths(_months2);

                    // Builds year-month-day text such as "Y-4-2" from the shifted year and month
                    // plus the requested day. IsDate rejects days that do not exist, so
                    // @31DAY1MONTHSAGO landing in a 30-day month falls back to ProcessValue
                    // instead of rolling into the next month.
                    if (Information.IsDate(_rvDaysMonthsAgoDate.Year + "-" + _rvDaysMonthsAgoDate.Month + "-" + _rvDaysMonthsAgo[0].Replace("@", "")))
                    {
                        // Parses the same text into the final date; month and day are not
                        // zero-padded here, but the yyyy-MM-dd formatting below pads them.
                        _rvDaysMonthsAgoDate = Convert.ToDateTime(_rvDaysMonthsAgoDate.Year + "-" + _rvDaysMonthsAgoDate.Month + "-" + _rvDaysMonthsAgo[0].Replace("@", ""));

                        if (useDBDFormat == true)
                        {
                            Value = delim + _rvDaysMonthsAgoDate.ToString("yyyy-MM-dd") + delim;
                            return Field + " " + ReturnOperator(Op) + " " + Value;
                        }
                        else
                        {
                            Value = delim + _rvDaysMonthsAgoDate.ToString("d", ci) + delim;
                            return Field + " " + ReturnOperator(Op) + " " + Value;
                        }
                    }
                    else
                    {
                        // The requested day does not exist in the target month, so the raw token
                        // goes to ProcessValue.
                        return Field + " " + ReturnOperator(Op) + " " + ProcessValue(report, Value, Op, Table, FieldName, true);
                    }
                }
                else
                {
                    // Neither part is numeric, so the token is treated as an ordinary value.
                    return Field + " " + ReturnOperator(Op) + " " + ProcessValue(report, Value, Op, Table, FieldName, true);
                }
            }

            //'////////////////////////////////////////////////////////////////////////////
            //'/// @xDayxMonthsOut (eg @2Day1MonthsOut)
            //'////////////////////////////////////////////////////////////////////////////
            if (Value.ToUpper().StartsWith("@") && Value.ToUpper().EndsWith("MONTHSOUT") && Value.ToUpper().Contains("DAY"))
            {
                // Handles @<day>DAY<n>MONTHSOUT with the same split and validation as the
                // MONTHSAGO form, using the month count unsigned: @15DAY2MONTHSOUT gives day 15 of
                // the month two ahead.
                var _rvDaysMonthsOutDate = new DateTime();
                // @15DAY2MONTHSOUT splits into ["@15", "2MONTHSOUT"].
                var _rvDaysMonthOut = Strings.Split(Value.ToUpper(), "DAY", -1, CompareMethod.Binary);
                var _months = _rvDaysMonthOut[1].Replace("MONTHSOUT", "");
                if (Information.IsNumeric(_months) || Information.IsNumeric(_rvDaysMonthOut[0].Replace("@", "")))
                {
                    var _months2 = Convert.ToInt32(_months);
                    // A fresh DateTime.Now is moved forward; only its year and month are kept when
                    // the date text is built below.
                    _rvDaysMonthsOutDate = DateTime.Now.AddMonths(_months2);
                    // IsDate fails for a day beyond the target month's length, for example day 31
                    // in a 30-day month, and that case goes to ProcessValue.
                    if (Information.IsDate(_rvDaysMonthsOutDate.Year + "-" + _rvDaysMonthsOutDate.Month + "-" + _rvDaysMonthOut[0].Replace("@", "")))
                    {
                        _rvDaysMonthsOutDate = Convert.ToDateTime(_rvDaysMonthsOutDate.Year + "-" + _rvDaysMonthsOutDate.Month + "-" + _rvDaysMonthOut[0].Replace("@", ""));
                        if (useDBDFormat == true)
                        {
                            Value = delim + _rvDaysMonthsOutDate.ToString("yyyy-MM-dd") + delim;
                            return Field + " " + ReturnOperator(Op) + " " + Value;
                        }
                        else
                        {
                            Value = delim + _rvDaysMonthsOutDate.ToString("d", ci) + delim;
                            return Field + " " + ReturnOperator(Op) + " " + Value;
                        }
                    }
                    else
                    {
                        return Field + " " + ReturnOperator(Op) + " " + ProcessValue(report, Value, Op, Table, FieldName, true);
                    }
                }
                else
                {
                    // Neither part is numeric, so the token is passed through ProcessValue.
                    return Field + " " + ReturnOperator(Op) + " " + ProcessValue(report, Value, Op, Table, FieldName, true);
                }
            }

            //'////////////////////////////////////////////////////////////////////////////
            //'/// @xDaysAgo 
            //'////////////////////////////////////////////////////////////////////////////
            if (Value.ToUpper().StartsWith("@") && Value.ToUpper().Contains("DAYSAGO"))
            {
                // Handles @<n>DAYSAGO: @3DAYSAGO strips to "3", becomes "-3", and yields the date
                // three days before now. The @TODAY and @<d>DAY<n>MONTHS tokens never contain the
                // text DAYSAGO, so they do not reach this block.
                var _rvDaysAgo = Value.ToUpper().Replace("@", "");
                _rvDaysAgo = _rvDaysAgo.Replace("DAYSAGO", "");
                _rvDaysAgo = "-" + _rvDaysAgo;

                if (Information.IsNumeric(_rvDaysAgo))
                {

                    if (useDBDFormat == true)
                    {
                        // Convert.ToInt32 parses the signed text, and AddDays crosses month and
                        // year boundaries, so -3 from day 2 lands near the end of the previous
                        // month.
                        Value = delim + _date.AddDays(Convert.ToInt32(_rvDaysAgo)).ToString("yyyy-MM-dd") + delim;
                        return Field + " " + ReturnOperator(Op) + " " + Value;
                    }
                    else
                    {
                        Value = delim + _date.AddDays(Convert.ToInt32(_rvDaysAgo)).ToString("d", ci) + delim;
                        return Field + " " + ReturnOperator(Op) + " " + Value;
                    }
                }
                else
                {
                    // A count that is not numeric once the sign is added falls back to
                    // ProcessValue.
                    return Field + " " + ReturnOperator(Op) + " " + ProcessValue(report, Value, Op, Table, FieldName, true);
                }
            }


            //'////////////////////////////////////////////////////////////////////////////
            //'/// @todayxYearsAgo 
            //'////////////////////////////////////////////////////////////////////////////
            if (Value.ToUpper().StartsWith("@TODAY") && Value.ToUpper().Contains("YEARSAGO"))
            {
                // Handles @TODAY<n>YEARSAGO, one date n years back from now, with the same
                // added-minus approach as the day and month forms. It must stay above the
                // @<n>YEARSAGO block, which tests only for @ and YEARSAGO and would find TODAY in
                // the count.
                var _rvYearsAgo = Value.ToUpper().Replace("@TODAY", "");
                _rvYearsAgo = _rvYearsAgo.Replace("YEARSAGO", "");
                _rvYearsAgo = "-" + _rvYearsAgo;

                if (Information.IsNumeric(_rvYearsAgo))
                {

                    if (useDBDFormat == true)
                    {
                        // AddYears clamps day 29 of month 2 to day 28 when the target year is not
                        // a leap year; other days keep their month and day.
                        Value = delim + _date.AddYears(Convert.ToInt32(_rvYearsAgo)).ToString("yyyy-MM-dd") + delim;
                        return Field + " " + ReturnOperator(Op) + " " + Value;
                    }
                    else
                    {
                        Value = delim + _date.AddYears(Convert.ToInt32(_rvYearsAgo)).ToString("d", ci) + delim;
                        return Field + " " + ReturnOperator(Op) + " " + Value;
                    }
                }
                else
                {
                    // Non-numeric count, so the token goes to ProcessValue.
                    return Field + " " + ReturnOperator(Op) + " " + ProcessValue(report, Value, Op, Table, FieldName, true);
                }
            }


            //'////////////////////////////////////////////////////////////////////////////
            //'/// @todayxYearsOut 
            //'////////////////////////////////////////////////////////////////////////////
            if (Value.ToUpper().StartsWith("@TODAY") && Value.ToUpper().Contains("YEARSOUT"))
            {
                // Handles @TODAY<n>YEARSOUT; no sign is added, so AddYears moves forward by the
                // count as written.
                var _rvYearsOut = Value.ToUpper().Replace("@TODAY", "");
                _rvYearsOut = _rvYearsOut.Replace("YEARSOUT", "");

                if (Information.IsNumeric(_rvYearsOut))
                {
                    if (useDBDFormat == true)
                    {
                        // For example @TODAY1YEARSOUT keeps today's month and day in the next
                        // year, apart from the leap-day clamp.
                        Value = delim + _date.AddYears(Convert.ToInt32(_rvYearsOut)).ToString("yyyy-MM-dd") + delim;
                        return Field + " " + ReturnOperator(Op) + " " + Value;
                    }
                    else
                    {
                        Value = delim + _date.AddYears(Convert.ToInt32(_rvYearsOut)).ToString("d", ci) + delim;
                        return Field + " " + ReturnOperator(Op) + " " + Value;
                    }
                }
                else
                {
                    // Non-numeric count, so the token goes to ProcessValue.
                    return Field + " " + ReturnOperator(Op) + " " + ProcessValue(report, Value, Op, Table, FieldName, true);
                }
            }

            //'////////////////////////////////////////////////////////////////////////////
            //'/// @xWeeksAgoStartDate
            //'////////////////////////////////////////////////////////////////////////////
            if (Value.ToUpper().StartsWith("@") && Value.ToUpper().Contains("WEEKSAGOSTARTDATE"))
            {
                // Handles @<n>WEEKSAGOSTARTDATE. It is tested before @<n>WEEKSAGO because that
                // block's Contains("WEEKSAGO") would also match this token and return a range
                // instead of one date.
                var _rvWeeksAgo = Value.ToUpper().Replace("@", "");
                _rvWeeksAgo = _rvWeeksAgo.Replace("WEEKSAGOSTARTDATE", "");
                // "2" becomes "-2", so the day shift below is -14.
                _rvWeeksAgo = "-" + _rvWeeksAgo;

                if (Information.IsNumeric(_rvWeeksAgo))
                {
                    // Moves n whole weeks back (n times 7 days) and takes
                    // ReservedWords.GetFirstDayOfWeek of that day, so the result is the start of
                    // the week containing the shifted date, not simply a date 14 days back.
                    var _rvWeeksAgosd = ReservedWords.GetFirstDayOfWeek(_date.AddDays(Convert.ToInt32(_rvWeeksAgo) * 7));
                    var _rvWeeksAgoed = ReservedWords.GetLastDayOfWeek(_date.AddDays(Convert.ToInt32(_rvWeeksAgo) * 7));

                    string _sd = _rvWeeksAgosd.ToString("yyyy-MM-dd");
                    string _ed = _rvWeeksAgoed.ToString("yyyy-MM-dd");

                    if (useDBDFormat == true)
                    {
                        // Only the week's first day is emitted, joined to Field by the operator
                        // for Op.
                        return Field + " " + ReturnOperator(Op) + " " + delim + _sd + delim;
                    }
                    else
                    {
                        // This branch uses ToString() with no format, so the text follows the
                        // current culture and carries a time part, unlike the "d" format the range
                        // words use.
                        return Field + " " + ReturnOperator(Op) + " " + delim + _rvWeeksAgosd.ToString() + delim;
                    }
                }
                else
                {
                    return Field + " " + ReturnOperator(Op) + " " + ProcessValue(report, Value, Op, Table, FieldName, true);
                }
            }

            //'////////////////////////////////////////////////////////////////////////////
            //'/// weeksAgoEndDate
            //'////////////////////////////////////////////////////////////////////////////
            if (Value.ToUpper().StartsWith("@") && Value.ToUpper().Contains("WEEKSAGOENDDATE"))
            {
                // Handles @<n>WEEKSAGOENDDATE: the same shifted week as the start-date form, ahead
                // of the plain WEEKSAGO test for the same reason.
                var _rvWeeksAgo = Value.ToUpper().Replace("@", "");
                _rvWeeksAgo = _rvWeeksAgo.Replace("WEEKSAGOENDDATE", "");
                _rvWeeksAgo = "-" + _rvWeeksAgo;
                if (Information.IsNumeric(_rvWeeksAgo))
                {
                    // Both bounds are derived from one shifted day, so they belong to the same
                    // week.
                    var _rvWeeksAgosdS = ReservedWords.GetFirstDayOfWeek(_date.AddDays(Convert.ToInt32(_rvWeeksAgo) * 7));
                    var _rvWeeksAgoedE = ReservedWords.GetLastDayOfWeek(_date.AddDays(Convert.ToInt32(_rvWeeksAgo) * 7));

                    string _s = _rvWeeksAgosdS.ToString("yyyy-MM-dd");
                    string _e = _rvWeeksAgoedE.ToString("yyyy-MM-dd");

                    if (useDBDFormat == true)
                    {
                        // Only the week's last day is emitted, with the operator for Op.
                        return Field + " " + ReturnOperator(Op) + " " + delim + _e + delim;
                    }
                    else
                    {
                        // Culture-default text with a time part, as in the start-date form.
                        return Field + " " + ReturnOperator(Op) + " " + delim + _rvWeeksAgoedE.ToString() + delim;
                    }
                }
                else
                {
                    return Field + " " + ReturnOperator(Op) + " " + ProcessValue(report, Value, Op, Table, FieldName, true);
                }
            }


            ////////////////////////////////////////////////////////////////////////////
            /// @xWeeksAgo 
            ////////////////////////////////////////////////////////////////////////////
            if (Value.ToUpper().StartsWith("@") && Value.ToUpper().Contains("WEEKSAGO"))
            {
                // Handles @<n>WEEKSAGO. It is reached only after the START and END variants have
                // had their turn, and returns the whole week as an inclusive range that ignores
                // Op.
                var _rvWeeksAgo = Value.ToUpper().Replace("@", "");
                _rvWeeksAgo = _rvWeeksAgo.Replace("WEEKSAGO", "");
                _rvWeeksAgo = "-" + _rvWeeksAgo;
                if (Information.IsNumeric(_rvWeeksAgo))
                {
                    // @1WEEKSAGO shifts by -7 days; the range then runs between the helpers' first
                    // and last day of that earlier week.
                    var _rvWeeksAgosd = ReservedWords.GetFirstDayOfWeek(_date.AddDays(Convert.ToInt32(_rvWeeksAgo) * 7));
                    var _rvWeeksAgoed = ReservedWords.GetLastDayOfWeek(_date.AddDays(Convert.ToInt32(_rvWeeksAgo) * 7));

                    string _sd = _rvWeeksAgosd.ToString("yyyy-MM-dd");
                    string _ed = _rvWeeksAgoed.ToString("yyyy-MM-dd");

                    if (useDBDFormat == true)
                    {
                        return "(" + Field + " >= " + delim + _sd + delim + " AND " + Field + " <= " + delim + _ed + delim + ")";
                    }
                    else
                    {
                        return "(" + Field + " >= " + delim + _rvWeeksAgosd.ToString("d", ci) + delim + " AND " + Field + " <= " + delim + _rvWeeksAgoed.ToString("d", ci) + delim + ")";
                    }
                }
                else
                {
                    // Non-numeric count, so the token goes to ProcessValue.
                    return Field + " " + ReturnOperator(Op) + " " + ProcessValue(report, Value, Op, Table, FieldName, true);
                }
            }

            //'////////////////////////////////////////////////////////////////////////////
            //'/// @xMonthsAgoStartDate
            //'////////////////////////////////////////////////////////////////////////////
            if (Value.ToUpper().StartsWith("@") && Value.ToUpper().Contains("MONTHSAGOSTARTDATE"))
            {
                // Handles @<n>MONTHSAGOSTARTDATE, tested before @<n>MONTHSAGO because that block's
                // Contains("MONTHSAGO") would also match it.
                var _rvMonthsAgo = Value.ToUpper().Replace("@", "");
                _rvMonthsAgo = _rvMonthsAgo.Replace("MONTHSAGOSTARTDATE", "");
                _rvMonthsAgo = "-" + _rvMonthsAgo;
                if (Information.IsNumeric(_rvMonthsAgo))
                {
                    // The start shifts the helper's result, while the end applies the helper to an
                    // already shifted date, so the end reflects the target month's own length.
                    var _rvMonthsAgosd = ReservedWords.GetFirstDayOfMonth(_date).AddMonths(Convert.ToInt32(_rvMonthsAgo));
                    var _rvMonthsAgoed = ReservedWords.GetLastDayOfMonth(_date.AddMonths(Convert.ToInt32(_rvMonthsAgo)));

                    string _s = _rvMonthsAgosd.ToString("yyyy-MM-dd");
                    string _ed = _rvMonthsAgoed.ToString("yyyy-MM-dd");

                    if (useDBDFormat == true)
                    {
                        // Only the start of that month is emitted, with the operator for Op.
                        return Field + " " + ReturnOperator(Op) + " " + delim + _s + delim;
                    }
                    else
                    {
                        // Culture-default text with a time part, unlike the "d" branches.
                        return Field + " " + ReturnOperator(Op) + " " + delim + _rvMonthsAgosd.ToString() + delim;
                    }
                }
                else
                {
                    return Field + " " + ReturnOperator(Op) + " " + ProcessValue(report, Value, Op, Table, FieldName, true);
                }
            }

            //'////////////////////////////////////////////////////////////////////////////
            //'/// @xMonthsAgoEndDate
            //'////////////////////////////////////////////////////////////////////////////
            if (Value.ToUpper().StartsWith("@") && Value.ToUpper().Contains("MONTHSAGOENDDATE"))
            {
                // Handles @<n>MONTHSAGOENDDATE, using the same month n months back and returning
                // only its end.
                var _rvMonthsAgo = Value.ToUpper().Replace("@", "");
                _rvMonthsAgo = _rvMonthsAgo.Replace("MONTHSAGOENDDATE", "");
                _rvMonthsAgo = "-" + _rvMonthsAgo;
                if (Information.IsNumeric(_rvMonthsAgo))
                {
                    var _rvMonthsAgosd = ReservedWords.GetFirstDayOfMonth(_date).AddMonths(Convert.ToInt32(_rvMonthsAgo));
                    var _rvMonthsAgoed = ReservedWords.GetLastDayOfMonth(_date.AddMonths(Convert.ToInt32(_rvMonthsAgo)));

                    string _s = _rvMonthsAgosd.ToString("yyyy-MM-dd");
                    string _ed = _rvMonthsAgoed.ToString("yyyy-MM-dd");

                    if (useDBDFormat == true)
                    {
                        // @2MONTHSAGOENDDATE in month 5 gives the helper's last day of month 3.
                        return Field + " " + ReturnOperator(Op) + " " + delim + _ed + delim;
                    }
                    else
                    {
                        // Culture-default text with a time part.
                        return Field + " " + ReturnOperator(Op) + " " + delim + _rvMonthsAgoed.ToString() + delim;
                    }
                }
                else
                {
                    return Field + " " + ReturnOperator(Op) + " " + ProcessValue(report, Value, Op, Table, FieldName, true);
                }
            }

            ////////////////////////////////////////////////////////////////////////////
            /// @xMonthsAgo 
            ////////////////////////////////////////////////////////////////////////////
            if (Value.ToUpper().StartsWith("@") && Value.ToUpper().Contains("MONTHSAGO"))
            {
                // Handles @<n>MONTHSAGO as a whole-month range. @1MONTHSAGO builds exactly the
                // same bounds as @LASTMONTH; the @LASTDAY, @TODAY and day-of-month forms that also
                // contain MONTHSAGO were handled above.
                var _rvMonthsAgo = Value.ToUpper().Replace("@", "");
                _rvMonthsAgo = _rvMonthsAgo.Replace("MONTHSAGO", "");
                _rvMonthsAgo = "-" + _rvMonthsAgo;
                if (Information.IsNumeric(_rvMonthsAgo))
                {
                    var _rvMonthsAgosd = ReservedWords.GetFirstDayOfMonth(_date).AddMonths(Convert.ToInt32(_rvMonthsAgo));
                    var _rvMonthsAgoed = ReservedWords.GetLastDayOfMonth(_date.AddMonths(Convert.ToInt32(_rvMonthsAgo)));

                    string _s = _rvMonthsAgosd.ToString("yyyy-MM-dd");
                    string _ed = _rvMonthsAgoed.ToString("yyyy-MM-dd");

                    if (useDBDFormat == true)
                    {
                        // Inclusive range for that month; Op is ignored.
                        return "(" + Field + " >= " + delim + _s + delim + " AND " + Field + " <= " + delim + _ed + delim + ")";
                    }
                    else
                    {
                        return "(" + Field + " >= " + delim + _rvMonthsAgosd.ToString("d", ci) + delim + " AND " + Field + " <= " + delim + _rvMonthsAgoed.ToString("d", ci) + delim + ")";
                    }

                }
                else
                {
                    // Non-numeric count, so the token goes to ProcessValue.
                    return Field + " " + ReturnOperator(Op) + " " + ProcessValue(report, Value, Op, Table, FieldName, true);
                }
            }

            //'////////////////////////////////////////////////////////////////////////////
            //'/// @xQuarterXYearsAgoStartDate
            //'////////////////////////////////////////////////////////////////////////////
            if (Value.ToUpper().StartsWith("@") && Value.ToUpper().Contains("QUARTER") && Value.ToUpper().Contains("YEARSAGOSTARTDATE"))
            {
                // Handles @<q>QUARTER<n>YEARSAGOSTARTDATE. Splitting @2QUARTER1YEARSAGOSTARTDATE
                // on QUARTER gives ["@2", "1YEARSAGOSTARTDATE"], so quarter = 2 and yearsAgo = 1.
                var Q = Value.ToUpper().Split("QUARTER");
                // The quarter blocks parse their counts with Convert.ToInt32 and no IsNumeric
                // test, so a non-numeric part throws FormatException instead of falling back to
                // ProcessValue.
                var yearsAgo = Convert.ToInt32(Q[1].ToUpper().Replace("YEARSAGOSTARTDATE", ""));
                var quarter = Convert.ToInt32(Q[0].Replace("@", ""));

                // A quarter outside 1 to 4 matches no case, nothing is returned here, and control
                // moves on to the later if blocks.
                switch (quarter)
                {
                    case 1:
                        // The calendar year is DatePart(Year) of now moved back yearsAgo years.
                        // Quarter bounds are fixed: months 1–3, 4–6, 7–9 and 10–12.
                        var _year = Microsoft.VisualBasic.DateAndTime.DatePart(Microsoft.VisualBasic.DateInterval.Year, DateTime.Now.AddYears(-yearsAgo));
                        // Convert.ToDateTime parses text built from the year number, such as
                        // "Y-01-01"; this block returns only the start bound.
                        var _syDate = Convert.ToDateTime(_year + "-01-01");
                        var _eyDate = Convert.ToDateTime(_year + "-03-31");
                        if (useDBDFormat == true)
                        {
                            return Field + " " + ReturnOperator(Op) + " " + delim + _syDate.ToString("yyyy-MM-dd") + delim;
                        }
                        else
                        {
                            return Field + " " + ReturnOperator(Op) + " " + delim + _syDate.ToString("d", ci) + delim;
                        }

                    // Second quarter: day 1 of month 4 in the same target year.
                    case 2:
                        var _year2 = Microsoft.VisualBasic.DateAndTime.DatePart(Microsoft.VisualBasic.DateInterval.Year, DateTime.Now.AddYears(-yearsAgo));
                        var _syDate2 = Convert.ToDateTime(_year2 + "-04-01");
                        var _eyDate2 = Convert.ToDateTime(_year2 + "-06-30");
                        if (useDBDFormat == true)
                        {
                            return Field + " " + ReturnOperator(Op) + " " + delim + _syDate2.ToString("yyyy-MM-dd") + delim;
                        }
                        else
                        {
                            return Field + " " + ReturnOperator(Op) + " " + delim + _syDate2.ToString("d", ci) + delim;
                        }

                    // Third quarter: day 1 of month 7.
                    case 3:
                        var _year3 = Microsoft.VisualBasic.DateAndTime.DatePart(Microsoft.VisualBasic.DateInterval.Year, DateTime.Now.AddYears(-yearsAgo));
                        var _syDate3 = Convert.ToDateTime(_year3 + "-07-01");
                        var _eyDate3 = Convert.ToDateTime(_year3 + "-09-30");
                        if (useDBDFormat == true)
                        {
                            return Field + " " + ReturnOperator(Op) + " " + delim + _syDate3.ToString("yyyy-MM-dd") + delim;
                        }
                        else
                        {
                            return Field + " " + ReturnOperator(Op) + " " + delim + _syDate3.ToString("d", ci) + delim;
                        }

                    // Fourth quarter: day 1 of month 10.
                    case 4:
                        var _year4 = Microsoft.VisualBasic.DateAndTime.DatePart(Microsoft.VisualBasic.DateInterval.Year, DateTime.Now.AddYears(-yearsAgo));
                        var _syDate4 = Convert.ToDateTime(_year4 + "-10-01");
                        var _eyDate4 = Convert.ToDateTime(_year4 + "-12-31");
                        if (useDBDFormat == true)
                        {
                            return Field + " " + ReturnOperator(Op) + " " + delim + _syDate4.ToString("yyyy-MM-dd") + delim;
                        }
                        else
                        {
                            return Field + " " + ReturnOperator(Op) + " " + delim + _syDate4.ToString("d", ci) + delim;
                        }


                }

            }

            //'////////////////////////////////////////////////////////////////////////////
            //'/// @xQuarterXYearsAgoEndDate
            //'////////////////////////////////////////////////////////////////////////////
            if (Value.ToUpper().StartsWith("@") && Value.ToUpper().Contains("QUARTER") && Value.ToUpper().Contains("YEARSAGOENDDATE"))
            {
                // Handles @<q>QUARTER<n>YEARSAGOENDDATE with the same parsing, returning the
                // quarter's last day: @4QUARTER0YEARSAGOENDDATE gives day 31 of month 12 of the
                // current year.
                var Q = Value.ToUpper().Split("QUARTER");
                var yearsAgo = Convert.ToInt32(Q[1].ToUpper().Replace("YEARSAGOENDDATE", ""));
                var quarter = Convert.ToInt32(Q[0].Replace("@", ""));

                // As in the start-date form, a quarter outside 1 to 4 leaves the switch without
                // returning.
                switch (quarter)
                {
                    case 1:
                        var _year = Microsoft.VisualBasic.DateAndTime.DatePart(Microsoft.VisualBasic.DateInterval.Year, DateTime.Now.AddYears(-yearsAgo));
                        var _syDate = Convert.ToDateTime(_year + "-01-01");
                        var _eyDate = Convert.ToDateTime(_year + "-03-31");
                        if (useDBDFormat == true)
                        {
                            // First quarter ends on day 31 of month 3.
                            return Field + " " + ReturnOperator(Op) + " " + delim + _eyDate.ToString("yyyy-MM-dd") + delim;
                        }
                        else
                        {
                            return Field + " " + ReturnOperator(Op) + " " + delim + _eyDate.ToString("d", ci) + delim;
                        }
       
                    case 2:
                        var _year2 = Microsoft.VisualBasic.DateAndTime.DatePart(Microsoft.VisualBasic.DateInterval.Year, DateTime.Now.AddYears(-yearsAgo));
                        var _syDate2 = Convert.ToDateTime(_year2 + "-04-01");
                        var _eyDate2 = Convert.ToDateTime(_year2 + "-06-30");
                        if (useDBDFormat == true)
                        {
                            return Field + " " + ReturnOperator(Op) + " " + delim + _eyDate2.ToString("yyyy-MM-dd") + delim;
                        }
                        else
                        {
                            return Field + " " + ReturnOperator(Op) + " " + delim + _eyDate2.ToString("d", ci) + delim;
                        }
                    case 3:
                        var _year3 = Microsoft.VisualBasic.DateAndTime.DatePart(Microsoft.VisualBasic.DateInterval.Year, DateTime.Now.AddYears(-yearsAgo));
                        var _syDate3 = Convert.ToDateTime(_year3 + "-07-01");
                        var _eyDate3 = Convert.ToDateTime(_year3 + "-09-30");
                        if (useDBDFormat == true)
                        {
                            return Field + " " + ReturnOperator(Op) + " " + delim + _eyDate3.ToString("yyyy-MM-dd") + delim;
                        }
                        else
                        {
                            return Field + " " + ReturnOperator(Op) + " " + delim + _eyDate3.ToString("d", ci) + delim;
                        }

                    case 4:
                        var _year4 = Microsoft.VisualBasic.DateAndTime.DatePart(Microsoft.VisualBasic.DateInterval.Year, DateTime.Now.AddYears(-yearsAgo));
                        var _syDate4 = Convert.ToDateTime(_year4 + "-10-01");
                        var _eyDate4 = Convert.ToDateTime(_year4 + "-12-31");
                        if (useDBDFormat == true)
                        {
                            return Field + " " + ReturnOperator(Op) + " " + delim + _eyDate4.ToString("yyyy-MM-dd") + delim;
                        }
                        else
                        {
                            return Field + " " + ReturnOperator(Op) + " " + delim + _eyDate4.ToString("d", ci) + delim;
                        }
                }

            }

            //'////////////////////////////////////////////////////////////////////////////
            //'/// @xQuarterXYearsOutStartDate
            //'////////////////////////////////////////////////////////////////////////////
            if (Value.ToUpper().StartsWith("@") && Value.ToUpper().Contains("QUARTER") && Value.ToUpper().Contains("YEARSOUTSTARTDATE"))
            {
                // Handles @<q>QUARTER<n>YEARSOUTSTARTDATE. Here the years are added, so
                // @3QUARTER1YEARSOUTSTARTDATE gives day 1 of month 7 of next year.
                var Q = Value.ToUpper().Split("QUARTER");
                var yearsOut = Convert.ToInt32(Q[1].ToUpper().Replace("YEARSOUTSTARTDATE", ""));
                var quarter = Convert.ToInt32(Q[0].Replace("@", ""));

                switch (quarter)
                {
                    case 1:
                        // AddYears with a positive yearsOut moves the year forward; the month and
                        // day come from the fixed quarter text.
                        var _year = Microsoft.VisualBasic.DateAndTime.DatePart(Microsoft.VisualBasic.DateInterval.Year, DateTime.Now.AddYears(yearsOut));
                        var _syDate = Convert.ToDateTime(_year + "-01-01");
                        var _eyDate = Convert.ToDateTime(_year + "-03-31");
                        if (useDBDFormat == true)
                        {
                            return Field + " " + ReturnOperator(Op) + " " + delim + _syDate.ToString("yyyy-MM-dd") + delim;
                        }
                        else
                        {
                            return Field + " " + ReturnOperator(Op) + " " + delim + _syDate.ToString("d", ci) + delim;
                        }
 
                    case 2:
                        var _year2 = Microsoft.VisualBasic.DateAndTime.DatePart(Microsoft.VisualBasic.DateInterval.Year, DateTime.Now.AddYears(yearsOut));
                        var _syDate2 = Convert.ToDateTime(_year2 + "-04-01");
                        var _eyDate2 = Convert.ToDateTime(_year2 + "-06-30");
                        if (useDBDFormat == true)
                        {
                            return Field + " " + ReturnOperator(Op) + " " + delim + _syDate2.ToString("yyyy-MM-dd") + delim;
                        }
                        else
                        {
                            return Field + " " + ReturnOperator(Op) + " " + delim + _syDate2.ToString("d", ci) + delim;
                        }
                    case 3:
                        var _year3 = Microsoft.VisualBasic.DateAndTime.DatePart(Microsoft.VisualBasic.DateInterval.Year, DateTime.Now.AddYears(yearsOut));
                        var _syDate3 = Convert.ToDateTime(_year3 + "-07-01");
                        var _eyDate3 = Convert.ToDateTime(_year3 + "-09-30");
                        if (useDBDFormat == true)
                        {
                            return Field + " " + ReturnOperator(Op) + " " + delim + _syDate3.ToString("yyyy-MM-dd") + delim;
                        }
                        else
                        {
                            return Field + " " + ReturnOperator(Op) + " " + delim + _syDate3.ToString("d", ci) + delim;
                        }

                    case 4:
                        var _year4 = Microsoft.VisualBasic.DateAndTime.DatePart(Microsoft.VisualBasic.DateInterval.Year, DateTime.Now.AddYears(yearsOut));
                        var _syDate4 = Convert.ToDateTime(_year4 + "-10-01");
                        var _eyDate4 = Convert.ToDateTime(_year4 + "-12-31");
                        if (useDBDFormat == true)
                        {
                            return Field + " " + ReturnOperator(Op) + " " + delim + _syDate4.ToString("yyyy-MM-dd") + delim;
                        }
                        else
                        {
                            return Field + " " + ReturnOperator(Op) + " " + delim + _syDate4.ToString("d", ci) + delim;
                        }

                }

            }

            //'////////////////////////////////////////////////////////////////////////////
            //'/// @xQuarterXYearsOutEndDate
            //'////////////////////////////////////////////////////////////////////////////
            if (Value.ToUpper().StartsWith("@") && Value.ToUpper().Contains("QUARTER") && Value.ToUpper().Contains("YEARSOUTENDDATE"))
            {
                // Handles @<q>QUARTER<n>YEARSOUTENDDATE, returning the quarter's last day in the
                // year yearsOut ahead.
                var Q = Value.ToUpper().Split("QUARTER");
                var yearsOut = Convert.ToInt32(Q[1].ToUpper().Replace("YEARSOUTENDDATE", ""));
                var quarter = Convert.ToInt32(Q[0].Replace("@", ""));

                switch (quarter)
                {
                    case 1:
                        var _year = Microsoft.VisualBasic.DateAndTime.DatePart(Microsoft.VisualBasic.DateInterval.Year, DateTime.Now.AddYears(yearsOut));
                        var _syDate = Convert.ToDateTime(_year + "-01-01");
                        var _eyDate = Convert.ToDateTime(_year + "-03-31");
                        if (useDBDFormat == true)
                        {
                            // First quarter of that future year ends on day 31 of month 3.
                            return Field + " " + ReturnOperator(Op) + " " + delim + _eyDate.ToString("yyyy-MM-dd") + delim;
                        }
                        else
                        {
                            return Field + " " + ReturnOperator(Op) + " " + delim + _eyDate.ToString("d", ci) + delim;
                        }
                          
                    case 2:
                        var _year2 = Microsoft.VisualBasic.DateAndTime.DatePart(Microsoft.VisualBasic.DateInterval.Year, DateTime.Now.AddYears(yearsOut));
                        var _syDate2 = Convert.ToDateTime(_year2 + "-04-01");
                        var _eyDate2 = Convert.ToDateTime(_year2 + "-06-30");
                        if (useDBDFormat == true)
                        {
                            return Field + " " + ReturnOperator(Op) + " " + delim + _eyDate2.ToString("yyyy-MM-dd") + delim;
                        }
                        else
                        {
                            return Field + " " + ReturnOperator(Op) + " " + delim + _eyDate2.ToString("d", ci) + delim;
                        }
                    case 3:
                        var _year3 = Microsoft.VisualBasic.DateAndTime.DatePart(Microsoft.VisualBasic.DateInterval.Year, DateTime.Now.AddYears(yearsOut));
                        var _syDate3 = Convert.ToDateTime(_year3 + "-07-01");
                        var _eyDate3 = Convert.ToDateTime(_year3 + "-09-30");
                        if (useDBDFormat == true)
                        {
                            return Field + " " + ReturnOperator(Op) + " " + delim + _eyDate3.ToString("yyyy-MM-dd") + delim;
                        }
                        else
                        {
                            return Field + " " + ReturnOperator(Op) + " " + delim + _eyDate3.ToString("d", ci) + delim;
                        }

                    case 4:
                        var _year4 = Microsoft.VisualBasic.DateAndTime.DatePart(Microsoft.VisualBasic.DateInterval.Year, DateTime.Now.AddYears(yearsOut));
                        var _syDate4 = Convert.ToDateTime(_year4 + "-10-01");
                        var _eyDate4 = Convert.ToDateTime(_year4 + "-12-31");
                        if (useDBDFormat == true)
                        {
                            return Field + " " + ReturnOperator(Op) + " " + delim + _eyDate4.ToString("yyyy-MM-dd") + delim;
                        }
                        else
                        {
                            return Field + " " + ReturnOperator(Op) + " " + delim + _eyDate4.ToString("d", ci) + delim;
                        }
                }
            }


            ////////////////////////////////////////////////////////////////////////////
            /// @xQuarterXYearsAgo
            ////////////////////////////////////////////////////////////////////////////
            if (Value.ToUpper().StartsWith("@") && Value.ToUpper().Contains("QUARTER") && Value.ToUpper().Contains("YEARSAGO"))
            {
                // Whole-quarter range. It must follow the START and END forms: Replace("YEARSAGO",
                // "") on "1YEARSAGOSTARTDATE" would leave "1STARTDATE", which Convert.ToInt32
                // cannot parse.
                var Q = Value.ToUpper().Split("QUARTER");
                var yearsAgo = Convert.ToInt32(Q[1].ToUpper().Replace("YEARSAGO", ""));
                var quarter = Convert.ToInt32(Q[0].Replace("@", ""));

                switch (quarter)
                {
                    case 1:
                        var _year = Microsoft.VisualBasic.DateAndTime.DatePart(Microsoft.VisualBasic.DateInterval.Year, DateTime.Now.AddYears(-yearsAgo));
                        var _syDate = Convert.ToDateTime(_year + "-01-01");
                        var _eyDate = Convert.ToDateTime(_year + "-03-31");
                        string _s = _syDate.ToString("yyyy-MM-dd");
                        string _e = _eyDate.ToString("yyyy-MM-dd");

                        if (useDBDFormat == true)
                        {
                            // For the current year Y, @1QUARTER0YEARSAGO gives (Field >= 'Y-01-01'
                            // AND Field <= 'Y-03-31'); Op is ignored.
                            return "(" + Field + " >= " + delim + _s + delim + " AND " + Field + " <= " + delim + _e + delim + ")";
                        }
                        else
                        {
                            return "(" + Field + " >= " + delim + _syDate.ToString("d", ci) + delim + " AND " + Field + " <= " + delim + _eyDate.ToString("d", ci) + delim + ")";
                        }
                        
                    case 2:
                        var _year2 = Microsoft.VisualBasic.DateAndTime.DatePart(Microsoft.VisualBasic.DateInterval.Year, DateTime.Now.AddYears(-yearsAgo));
                        var _syDate2 = Convert.ToDateTime(_year2 + "-04-01");
                        var _eyDate2 = Convert.ToDateTime(_year2 + "-06-30");
                        string _s2 = _syDate2.ToString("yyyy-MM-dd");
                        string _e2 = _eyDate2.ToString("yyyy-MM-dd");
                        if (useDBDFormat == true)
                        {
                            return "(" + Field + " >= " + delim + _s2 + delim + " AND " + Field + " <= " + delim + _e2 + delim + ")";
                        }
                        else
                        {
                            return "(" + Field + " >= " + delim + _syDate2.ToString("d", ci) + delim + " AND " + Field + " <= " + delim + _eyDate2.ToString("d", ci) + delim + ")";
                        }
                  
                    case 3:
                        var _year3 = Microsoft.VisualBasic.DateAndTime.DatePart(Microsoft.VisualBasic.DateInterval.Year, DateTime.Now.AddYears(-yearsAgo));
                        var _syDate3 = Convert.ToDateTime(_year3 + "-07-01");
                        var _eyDate3 = Convert.ToDateTime(_year3 + "-09-30");
                        string _s3 = _syDate3.ToString("yyyy-MM-dd");
                        string _e3 = _eyDate3.ToString("yyyy-MM-dd");

                        if (useDBDFormat == true)
                        {
                            return "(" + Field + " >= " + delim + _s3 + delim + " AND " + Field + " <= " + delim + _e3 + delim + ")";
                        }
                        else
                        {
                            return "(" + Field + " >= " + delim + _syDate3.ToString("d", ci) + delim + " AND " + Field + " <= " + delim + _eyDate3.ToString("d", ci) + delim + ")";
                        }
                     
                    case 4:
                        var _year4 = Microsoft.VisualBasic.DateAndTime.DatePart(Microsoft.VisualBasic.DateInterval.Year, DateTime.Now.AddYears(-yearsAgo));
                        var _syDate4 = Convert.ToDateTime(_year4 + "-10-01");
                        var _eyDate4 = Convert.ToDateTime(_year4 + "-12-31");
                        string _s4 = _syDate4.ToString("yyyy-MM-dd");
                        string _e4 = _eyDate4.ToString("yyyy-MM-dd");
                        if (useDBDFormat == true)
                        {
                            return "(" + Field + " >= " + delim + _s4 + delim + " AND " + Field + " <= " + delim + _e4 + delim + ")";
                        }
                        else
                        {
                            return "(" + Field + " >= " + delim + _syDate4.ToString("d", ci) + delim + " AND " + Field + " <= " + delim + _eyDate4.ToString("d", ci) + delim + ")";
                        }
                }

            }

            ////////////////////////////////////////////////////////////////////////////
            /// @xQuarterXYearsOut
            ////////////////////////////////////////////////////////////////////////////
            if (Value.ToUpper().StartsWith("@") && Value.ToUpper().Contains("QUARTER") && Value.ToUpper().Contains("YEARSOUT"))
            {
                // Whole-quarter range in a future year. It precedes the @<n>YEARSOUT block, which
                // would otherwise find QUARTER text in the count.
                var Q = Value.ToUpper().Split("QUARTER");
                var yearsOut = Convert.ToInt32(Q[1].ToUpper().Replace("YEARSOUT", ""));
                var quarter = Convert.ToInt32(Q[0].Replace("@", ""));

                switch (quarter)
                {
                    case 1:
                        var _year = Microsoft.VisualBasic.DateAndTime.DatePart(Microsoft.VisualBasic.DateInterval.Year, DateTime.Now.AddYears(yearsOut));
                        var _syDate = Convert.ToDateTime(_year + "-01-01");
                        var _eyDate = Convert.ToDateTime(_year + "-03-31");
                        string _s = _syDate.ToString("yyyy-MM-dd");
                        string _e = _eyDate.ToString("yyyy-MM-dd");

                        if (useDBDFormat == true)
                        {
                            // Same inclusive range shape as the YEARSAGO quarter form, in the year
                            // yearsOut ahead.
                            return "(" + Field + " >= " + delim + _s + delim + " AND " + Field + " <= " + delim + _e + delim + ")";
                        }
                        else
                        {
                            return "(" + Field + " >= " + delim + _syDate.ToString("d", ci) + delim + " AND " + Field + " <= " + delim + _eyDate.ToString("d", ci) + delim + ")";
                        }
                        

                    case 2:
                        var _year2 = Microsoft.VisualBasic.DateAndTime.DatePart(Microsoft.VisualBasic.DateInterval.Year, DateTime.Now.AddYears(yearsOut));
                        var _syDate2 = Convert.ToDateTime(_year2 + "-04-01");
                        var _eyDate2 = Convert.ToDateTime(_year2 + "-06-30");
                        string _s2 = _syDate2.ToString("yyyy-MM-dd");
                        string _e2 = _eyDate2.ToString("yyyy-MM-dd");

                        if (useDBDFormat == true)
                        {
                            return "(" + Field + " >= " + delim + _s2 + delim + " AND " + Field + " <= " + delim + _e2 + delim + ")";
                        }
                        else
                        {
                            return "(" + Field + " >= " + delim + _syDate2.ToString("d", ci) + delim + " AND " + Field + " <= " + delim + _eyDate2.ToString("d", ci) + delim + ")";
                        }
                       
                    case 3:
                        var _year3 = Microsoft.VisualBasic.DateAndTime.DatePart(Microsoft.VisualBasic.DateInterval.Year, DateTime.Now.AddYears(yearsOut));
                        var _syDate3 = Convert.ToDateTime(_year3 + "-07-01");
                        var _eyDate3 = Convert.ToDateTime(_year3 + "-09-30");
                        string _s3 = _syDate3.ToString("yyyy-MM-dd");
                        string _e3 = _eyDate3.ToString("yyyy-MM-dd");

                        if (useDBDFormat == true)
                        {
                            return "(" + Field + " >= " + delim + _s3 + delim + " AND " + Field + " <= " + delim + _e3 + delim + ")";
                        }
                        else
                        {
                            return "(" + Field + " >= " + delim + _syDate3.ToString("d", ci) + delim + " AND " + Field + " <= " + delim + _eyDate3.ToString("d", ci) + delim + ")";
                        }
                      
                    case 4:
                        var _year4 = Microsoft.VisualBasic.DateAndTime.DatePart(Microsoft.VisualBasic.DateInterval.Year, DateTime.Now.AddYears(yearsOut));
                        var _syDate4 = Convert.ToDateTime(_year4 + "-10-01");
                        var _eyDate4 = Convert.ToDateTime(_year4 + "-12-31");
                        string _s4 = _syDate4.ToString("yyyy-MM-dd");
                        string _e4 = _eyDate4.ToString("yyyy-MM-dd");

                        if (useDBDFormat == true)
                        {
                            return "(" + Field + " >= " + delim + _s4 + delim + " AND " + Field + " <= " + delim + _e4 + delim + ")";
                        }
                        else
                        {
                            return "(" + Field + " >= " + delim + _syDate4.ToString("d", ci) + delim + " AND " + Field + " <= " + delim + _eyDate4.ToString("d", ci) + delim + ")";
                        }
                }

            }

            //'////////////////////////////////////////////////////////////////////////////
            //'/// @xYearsAgoStartDate
            //'////////////////////////////////////////////////////////////////////////////
            if (Value.ToUpper().StartsWith("@") && Value.ToUpper().Contains("YEARSAGOSTARTDATE"))
            {
                // Handles @<n>YEARSAGOSTARTDATE. No minus sign is added here because the count is
                // subtracted from the year number below.
                var _rvYrAgo = Value.ToUpper().Replace("@", "");
                _rvYrAgo = _rvYrAgo.Replace("YEARSAGOSTARTDATE", "");

                if (Information.IsNumeric(_rvYrAgo))
                {
                    var _rvyasd = Microsoft.VisualBasic.DateAndTime.DatePart(Microsoft.VisualBasic.DateInterval.Year, _date);
                    // @2YEARSAGOSTARTDATE in year Y gives Y-2.
                    var _rvy = _rvyasd - Convert.ToInt32(_rvYrAgo);
                    // Day 1 of month 1 of that year; the next lines build day 31 of month 12 the
                    // same way.
                    var _cyear = Convert.ToDateTime(_rvy + "-01-01");
                    _rvy = _rvyasd - Convert.ToInt32(_rvYrAgo);
                    var _cyear2 = Convert.ToDateTime(_rvy + "-12-31");

                    string _s = _cyear.ToString("yyyy-MM-dd");
                    string _ed2 = _cyear2.ToString("yyyy-MM-dd");

                    if (useDBDFormat == true)
                    {
                        // Only the first day of that year is emitted, with the operator for Op.
                        return Field + " " + ReturnOperator(Op) + " " + delim + _s + delim;
                    }
                    else
                    {
                        // Culture-default text with a time part, unlike the "d" branches.
                        return Field + " " + ReturnOperator(Op) + " " + delim + _cyear.ToString() + delim;
                    }
                }
                else
                {
                    // Non-numeric count, so the token goes to ProcessValue.
                    return Field + " " + ReturnOperator(Op) + " " + ProcessValue(report, Value, Op, Table, FieldName, true);
                }
            }

            //'////////////////////////////////////////////////////////////////////////////
            //'/// @xYearsAgoEndDate
            //'////////////////////////////////////////////////////////////////////////////
            if (Value.ToUpper().StartsWith("@") && Value.ToUpper().Contains("YEARSAGOENDDATE"))
            {
                // Handles @<n>YEARSAGOENDDATE with the same year arithmetic, returning day 31 of
                // month 12 of that year.
                var _rvYrAgo = Value.ToUpper().Replace("@", "");
                _rvYrAgo = _rvYrAgo.Replace("YEARSAGOENDDATE", "");

                if (Information.IsNumeric(_rvYrAgo))
                {
                    var _rvyasd = Microsoft.VisualBasic.DateAndTime.DatePart(Microsoft.VisualBasic.DateInterval.Year, _date);
                    var _rvy = _rvyasd - Convert.ToInt32(_rvYrAgo);
                    var _cyear = Convert.ToDateTime(_rvy + "-01-01");
                    _rvy = _rvyasd - Convert.ToInt32(_rvYrAgo);
                    var _cyear2 = Convert.ToDateTime(_rvy + "-12-31");

                    string _ed = _cyear2.ToString("yyyy-MM-dd");

                    if (useDBDFormat == true)
                    {
                        // Only the year's last day is emitted, with the operator for Op.
                        return Field + " " + ReturnOperator(Op) + " " + delim + _ed + delim;
                        
                    }
                    else
                    {
                        return Field + " " + ReturnOperator(Op) + " " + delim + _cyear2.ToString() + delim;
                    }
                }
                else
                {
                    return Field + " " + ReturnOperator(Op) + " " + ProcessValue(report, Value, Op, Table, FieldName, true);
                }
            }

            //'////////////////////////////////////////////////////////////////////////////
            //'/// @xYearsAgo
            ////////////////////////////////////////////////////////////////////////////
            if (Value.ToUpper().StartsWith("@") && Value.ToUpper().Contains("YEARSAGO"))
            {
                // Handles @<n>YEARSAGO as a whole-year range. The START and END variants and every
                // @TODAY or QUARTER form containing YEARSAGO have already been handled above.
                var _rvYrAgo = Value.ToUpper().Replace("@", "");
                _rvYrAgo = _rvYrAgo.Replace("YEARSAGO", "");
                // Here the count gets a minus sign and is added, which gives the same year as the
                // subtraction in the two blocks above: "2" becomes "-2" and Y + (-2) = Y-2.
                _rvYrAgo = "-" + _rvYrAgo;

                if (Information.IsNumeric(_rvYrAgo))
                {
                    var _rvyasd = Microsoft.VisualBasic.DateAndTime.DatePart(Microsoft.VisualBasic.DateInterval.Year, _date);
                    var _rvy = _rvyasd + Convert.ToInt32(_rvYrAgo);
                    var _cyear = Convert.ToDateTime(_rvy + "-01-01");
                    _rvy = _rvyasd + Convert.ToInt32(_rvYrAgo);
                    var _cyear2 = Convert.ToDateTime(_rvy + "-12-31");

                    string _s = _cyear.ToString("yyyy-MM-dd");
                    string _ed = _cyear2.ToString("yyyy-MM-dd");
                    if (useDBDFormat == true)
                    {
                        // Range from day 1 of month 1 to day 31 of month 12 of that year, ignoring
                        // Op.
                        return "(" + Field + " >= " + delim + _s + delim + " AND " + Field + " <= " + delim + _ed + delim + ")";
                    }
                    else
                    {
                        return "(" + Field + " >= " + delim + _cyear.ToString("d", ci) + delim + " AND " + Field + " <= " + delim + _cyear2.ToString("d", ci) + delim + ")";
                    }
                }
                else
                {
                    return Field + " " + ReturnOperator(Op) + " " + ProcessValue(report, Value, Op, Table, FieldName, true);
                }
            }

            //'////////////////////////////////////////////////////////////////////////////
            //'/// @xDaysOut
            //'////////////////////////////////////////////////////////////////////////////
            if (Value.ToUpper().StartsWith("@") && Value.ToUpper().Contains("DAYSOUT"))
            {
                // Handles @<n>DAYSOUT; @TODAY and day-of-month tokens never contain the text
                // DAYSOUT.
                var _rvDaysOut = Value.ToUpper().Replace("@", "");
                _rvDaysOut = _rvDaysOut.Replace("DAYSOUT", "");
                // A plus sign is added rather than a minus; IsNumeric and Convert.ToInt32 both
                // accept a leading plus, so "+5" parses as 5 and the date moves five days ahead.
                _rvDaysOut = "+" + _rvDaysOut;

                if (Information.IsNumeric(_rvDaysOut))
                {
                    if (useDBDFormat == true)
                    {
                        Value = delim + _date.AddDays(Convert.ToInt32(_rvDaysOut)).ToString("yyyy-MM-dd") + delim;
                        return Field + " " + ReturnOperator(Op) + " " + Value;
                    }
                    else
                    {
                        Value = delim + _date.AddDays(Convert.ToInt32(_rvDaysOut)).ToString("d", ci) + delim;
                        return Field + " " + ReturnOperator(Op) + " " + Value;
                    }
                }
                else
                {
                    // Non-numeric count, so the token goes to ProcessValue.
                    return Field + " " + ReturnOperator(Op) + " " + ProcessValue(report, Value, Op, Table, FieldName, true);
                }
            }

            //'////////////////////////////////////////////////////////////////////////////
            //'/// @xWeeksOutStartDate 
            //'////////////////////////////////////////////////////////////////////////////
            if (Value.ToUpper().StartsWith("@") && Value.ToUpper().Contains("WEEKSOUTSTARTDATE"))
            {
                // Handles @<n>WEEKSOUTSTARTDATE, mirroring the WEEKSAGO start form with the count
                // used unsigned: @1WEEKSOUTSTARTDATE shifts 7 days ahead before GetFirstDayOfWeek.
                var _rvWeeksOut = Value.ToUpper().Replace("@", "");
                _rvWeeksOut = _rvWeeksOut.Replace("WEEKSOUTSTARTDATE", "");

                if (Information.IsNumeric(_rvWeeksOut))
                {
                    var _rvWeeksOutsd = ReservedWords.GetFirstDayOfWeek(_date.AddDays(Convert.ToInt32(_rvWeeksOut) * 7));
                    var _rvWeeksOuted = ReservedWords.GetLastDayOfWeek(_date.AddDays(Convert.ToInt32(_rvWeeksOut) * 7));

                    string _s = _rvWeeksOutsd.ToString("yyyy-MM-dd");
                    string _ed = _rvWeeksOuted.ToString("yyyy-MM-dd");

                    if (useDBDFormat == true)
                    {
                        return Field + " " + ReturnOperator(Op) + " " + delim + _s + delim;
                    }
                    else
                    {
                        // Culture-default text with a time part.
                        return Field + " " + ReturnOperator(Op) + " " + delim + _rvWeeksOutsd.ToString() + delim;
                    }
                }
                else
                {
                    return Field + " " + ReturnOperator(Op) + " " + ProcessValue(report, Value, Op, Table, FieldName, true);
                }
            }

            //'////////////////////////////////////////////////////////////////////////////
            //'/// weeksOutEndDate
            //'////////////////////////////////////////////////////////////////////////////
            if (Value.ToUpper().StartsWith("@") && Value.ToUpper().Contains("WEEKSOUTENDDATE"))
            {
                // Handles @<n>WEEKSOUTENDDATE, returning GetLastDayOfWeek of the same shifted day.
                var _rvWeeksOut = Value.ToUpper().Replace("@", "");
                _rvWeeksOut = _rvWeeksOut.Replace("WEEKSOUTENDDATE", "");

                if (Information.IsNumeric(_rvWeeksOut))
                {
                    var _rvWeeksOutsd = ReservedWords.GetFirstDayOfWeek(_date.AddDays(Convert.ToInt32(_rvWeeksOut) * 7));
                    var _rvWeeksOuted = ReservedWords.GetLastDayOfWeek(_date.AddDays(Convert.ToInt32(_rvWeeksOut) * 7));

                    string _s = _rvWeeksOutsd.ToString("yyyy-MM-dd");
                    string _ed = _rvWeeksOuted.ToString("yyyy-MM-dd");

                    if (useDBDFormat == true)
                    {
                        return Field + " " + ReturnOperator(Op) + " " + delim + _ed + delim;
                    }
                    else
                    {
                        // Culture-default text with a time part.
                        return Field + " " + ReturnOperator(Op) + " " + delim + _rvWeeksOuted.ToString() + delim;
                    }
                }
                else
                {
                    return Field + " " + ReturnOperator(Op) + " " + ProcessValue(report, Value, Op, Table, FieldName, true);
                }
            }


            ////////////////////////////////////////////////////////////////////////////
            /// @xWeeksOut 
            ////////////////////////////////////////////////////////////////////////////
            if (Value.ToUpper().StartsWith("@") && Value.ToUpper().Contains("WEEKSOUT"))
            {
                // Handles @<n>WEEKSOUT as a range. It comes after its START and END variants
                // because Contains("WEEKSOUT") matches them too.
                var _rvWeeksOut = Value.ToUpper().Replace("@", "");
                _rvWeeksOut = _rvWeeksOut.Replace("WEEKSOUT", "");
                if (Information.IsNumeric(_rvWeeksOut))
                {
                    var _rvWeeksOutsd = ReservedWords.GetFirstDayOfWeek(_date.AddDays(Convert.ToInt32(_rvWeeksOut) * 7));
                    var _rvWeeksOuted = ReservedWords.GetLastDayOfWeek(_date.AddDays(Convert.ToInt32(_rvWeeksOut) * 7));

                    string _sd = _rvWeeksOutsd.ToString("yyyy-MM-dd");
                    string _ed = _rvWeeksOuted.ToString("yyyy-MM-dd");

                    if (useDBDFormat == true)
                    {
                        // Inclusive week range, ignoring Op.
                        return "(" + Field + " >= " + delim + _sd + delim + " AND " + Field + " <= " + delim + _ed + delim + ")";
                    }
                    else
                    {
                        return "(" + Field + " >= " + delim + _rvWeeksOutsd.ToString("d", ci) + delim + " AND " + Field + " <= " + delim + _rvWeeksOuted.ToString("d", ci) + delim + ")";
                    }
                }
                else
                {
                    return Field + " " + ReturnOperator(Op) + " " + ProcessValue(report, Value, Op, Table, FieldName, true);
                }
            }

            //'////////////////////////////////////////////////////////////////////////////
            //'/// @xMonthsOutStartDate
            //'////////////////////////////////////////////////////////////////////////////
            if (Value.ToUpper().StartsWith("@") && Value.ToUpper().Contains("MONTHSOUTSTARTDATE"))
            {
                // Handles @<n>MONTHSOUTSTARTDATE, tested before @<n>MONTHSOUT for the same
                // Contains reason as the week forms.
                var _rvMonthsOut = Value.ToUpper().Replace("@", "");
                _rvMonthsOut = _rvMonthsOut.Replace("MONTHSOUTSTARTDATE", "");
                if (Information.IsNumeric(_rvMonthsOut))
                {
                    // The start shifts the helper's result, and the end below applies the helper
                    // to an already shifted date, matching the MONTHSAGO forms.
                    var _rvMonthsOutsd = ReservedWords.GetFirstDayOfMonth(_date).AddMonths(Convert.ToInt32(_rvMonthsOut));
                    var _rvMonthsOuted = ReservedWords.GetLastDayOfMonth(_date.AddMonths(Convert.ToInt32(_rvMonthsOut)));

                    string _s = _rvMonthsOutsd.ToString("yyyy-MM-dd");
                    string _ed = _rvMonthsOuted.ToString("yyyy-MM-dd");

                    if (useDBDFormat == true)
                    {
                        return Field + " " + ReturnOperator(Op) + " " + delim + _s + delim;
                    }
                    else
                    {
                        return Field + " " + ReturnOperator(Op) + " " + delim + _rvMonthsOutsd.ToString() + delim;
                    }
                }
                else
                {
                    return Field + " " + ReturnOperator(Op) + " " + ProcessValue(report, Value, Op, Table, FieldName, true);
                }
            }

            //'////////////////////////////////////////////////////////////////////////////
            //'/// @xMonthsOutEndDate
            //'////////////////////////////////////////////////////////////////////////////
            if (Value.ToUpper().StartsWith("@") && Value.ToUpper().Contains("MONTHSOUTENDDATE"))
            {
                // Handles @<n>MONTHSOUTENDDATE, returning only the end of the month n months
                // ahead.
                var _rvMonthsOut = Value.ToUpper().Replace("@", "");
                _rvMonthsOut = _rvMonthsOut.Replace("MONTHSOUTENDDATE", "");
                if (Information.IsNumeric(_rvMonthsOut))
                {
                    var _rvMonthsOutsd = ReservedWords.GetFirstDayOfMonth(_date).AddMonths(Convert.ToInt32(_rvMonthsOut));
                    var _rvMonthsOuted = ReservedWords.GetLastDayOfMonth(_date.AddMonths(Convert.ToInt32(_rvMonthsOut)));

                    string _s = _rvMonthsOutsd.ToString("yyyy-MM-dd");
                    string _ed = _rvMonthsOuted.ToString("yyyy-MM-dd");

                    if (useDBDFormat == true)
                    {
                        return Field + " " + ReturnOperator(Op) + " " + delim + _ed + delim;
                    }
                    else
                    {
                        return Field + " " + ReturnOperator(Op) + " " + delim + _rvMonthsOuted.ToString() + delim;
                    }
                }
                else
                {
                    return Field + " " + ReturnOperator(Op) + " " + ProcessValue(report, Value, Op, Table, FieldName, true);
                }
            }

            //'////////////////////////////////////////////////////////////////////////////
            //'/// @xMonthsOut
            //'////////////////////////////////////////////////////////////////////////////
            if (Value.ToUpper().StartsWith("@") && Value.ToUpper().Contains("MONTHSOUT"))
            {
                // Handles @<n>MONTHSOUT as a range. The @LASTDAY, @TODAY and day-of-month
                // MONTHSOUT tokens were handled above; here they would fail the IsNumeric test.
                var _rvMonthsOut = Value.ToUpper().Replace("@", "");
                _rvMonthsOut = _rvMonthsOut.Replace("MONTHSOUT", "");
                if (Information.IsNumeric(_rvMonthsOut))
                {
                    // AddMonths carries into the year, so @2MONTHSOUT in month 11 spans month 1 of
                    // the next year.
                    var _rvMonthsOutsd = ReservedWords.GetFirstDayOfMonth(_date).AddMonths(Convert.ToInt32(_rvMonthsOut));
                    var _rvMonthsOuted = ReservedWords.GetLastDayOfMonth(_date.AddMonths(Convert.ToInt32(_rvMonthsOut)));

                    string _s = _rvMonthsOutsd.ToString("yyyy-MM-dd");
                    string _ed = _rvMonthsOuted.ToString("yyyy-MM-dd");

                    if (useDBDFormat == true)
                    {
                        return "(" + Field + " >= " + delim + _s + delim + " AND " + Field + " <= " + delim + _ed + delim + ")";
                    }
                    else
                    {
                        return "(" + Field + " >= " + delim + _rvMonthsOutsd.ToString("d", ci) + delim + " AND " + Field + " <= " + delim + _rvMonthsOuted.ToString("d", ci) + delim + ")";
                    }
                }
                else
                {
                    // Non-numeric count, so the token goes to ProcessValue.
                    return Field + " " + ReturnOperator(Op) + " " + ProcessValue(report, Value, Op, Table, FieldName, true);
                }
            }

            //'////////////////////////////////////////////////////////////////////////////
            //'/// @xYearsOutStartDate
            //'////////////////////////////////////////////////////////////////////////////
            if (Value.ToUpper().StartsWith("@") && Value.ToUpper().Contains("YEARSOUTSTARTDATE"))
            {
                // Handles @<n>YEARSOUTSTARTDATE: the count is added to the year number, so
                // @1YEARSOUTSTARTDATE in year Y gives day 1 of month 1 of Y+1.
                var _rvYrAgo = Value.ToUpper().Replace("@", "");
                _rvYrAgo = _rvYrAgo.Replace("YEARSOUTSTARTDATE", "");

                if (Information.IsNumeric(_rvYrAgo))
                {
                    var _rvyasd = Microsoft.VisualBasic.DateAndTime.DatePart(Microsoft.VisualBasic.DateInterval.Year, _date);
                    var _rvy = _rvyasd + Convert.ToInt32(_rvYrAgo);
                    var _cyear = Convert.ToDateTime(_rvy + "-01-01");
                    _rvy = _rvyasd + Convert.ToInt32(_rvYrAgo);
                    var _cyear2 = Convert.ToDateTime(_rvy + "-12-31");

                    string _s = _cyear.ToString("yyyy-MM-dd");
                    string _ed = _cyear2.ToString("yyyy-MM-dd");

                    if (useDBDFormat == true)
                    {
                        return Field + " " + ReturnOperator(Op) + " " + delim + _s + delim;
                    }
                    else
                    {
                        // Culture-default text with a time part.
                        return Field + " " + ReturnOperator(Op) + " " + delim + _cyear.ToString() + delim;
                    }
                }
                else
                {
                    return Field + " " + ReturnOperator(Op) + " " + ProcessValue(report, Value, Op, Table, FieldName, true);
                }
            }

            //'////////////////////////////////////////////////////////////////////////////
            //'/// @xYearsOutEndDate
            //'////////////////////////////////////////////////////////////////////////////
            if (Value.ToUpper().StartsWith("@") && Value.ToUpper().Contains("YEARSOUTENDDATE"))
            {
                // Handles @<n>YEARSOUTENDDATE, returning day 31 of month 12 of the year n ahead.
                var _rvYrAgo = Value.ToUpper().Replace("@", "");
                _rvYrAgo = _rvYrAgo.Replace("YEARSOUTENDDATE", "");

                if (Information.IsNumeric(_rvYrAgo))
                {
                    var _rvyasd = Microsoft.VisualBasic.DateAndTime.DatePart(Microsoft.VisualBasic.DateInterval.Year, _date);
                    var _rvy = _rvyasd + Convert.ToInt32(_rvYrAgo);
                    var _cyear = Convert.ToDateTime(_rvy + "-01-01");
                    _rvy = _rvyasd + Convert.ToInt32(_rvYrAgo);
                    var _cyear2 = Convert.ToDateTime(_rvy + "-12-31");

                    string _s = _cyear.ToString("yyyy-MM-dd");
                    string _ed = _cyear2.ToString("yyyy-MM-dd");

                    if (useDBDFormat == true)
                    {
                        return Field + " " + ReturnOperator(Op) + " " + delim + _ed + delim;
                    }
                    else
                    {
                        // Culture-default text with a time part.
                        return Field + " " + ReturnOperator(Op) + " " + delim + _cyear2.ToString() + delim;
                    }
                }
                else
                {
                    return Field + " " + ReturnOperator(Op) + " " + ProcessValue(report, Value, Op, Table, FieldName, true);
                }
            }

            //'////////////////////////////////////////////////////////////////////////////
            //'/// @xYearsOut
            //'////////////////////////////////////////////////////////////////////////////
            if (Value.ToUpper().StartsWith("@") && Value.ToUpper().Contains("YEARSOUT"))
            {
                // Handles @<n>YEARSOUT as a whole-year range, reached after its START and END
                // variants and after the @TODAY and QUARTER YEARSOUT forms.
                var _rvYrAgo = Value.ToUpper().Replace("@", "");
                _rvYrAgo = _rvYrAgo.Replace("YEARSOUT", "");
                if (Information.IsNumeric(_rvYrAgo))
                {
                    var _rvyasd = Microsoft.VisualBasic.DateAndTime.DatePart(Microsoft.VisualBasic.DateInterval.Year, _date);
                    var _rvy = _rvyasd + Convert.ToInt32(_rvYrAgo);
                    var _cyear = Convert.ToDateTime(_rvy + "-01-01");
                    _rvy = _rvyasd + Convert.ToInt32(_rvYrAgo);
                    var _cyear2 = Convert.ToDateTime(_rvy + "-12-31");

                    string _s = _cyear.ToString("yyyy-MM-dd");
                    string _ed = _cyear2.ToString("yyyy-MM-dd");

                    if (useDBDFormat == true)
                    {
                        // Inclusive range over the whole future year; Op is ignored.
                        return "(" + Field + " >= " + delim + _s + delim + " AND " + Field + " <= " + delim + _ed + delim + ")";
                    }
                    else
                    {
                        return "(" + Field + " >= " + delim + _cyear.ToString("d", ci) + delim + " AND " + Field + " <= " + delim + _cyear2.ToString("d", ci) + delim + ")";
                    }
                }
                else
                {
                    return Field + " " + ReturnOperator(Op) + " " + ProcessValue(report, Value, Op, Table, FieldName, true);
                }
            }

            // Handles @LASTDAYOFLASTMONTH. None of the earlier tests match it: @LASTMONTH is not
            // part of its text, and it lacks the MONTHSAGO, MONTHSOUT and other suffixes the
            // generic blocks look for.
            if (Value.ToUpper().Contains("@LASTDAYOFLASTMONTH"))
            {
                DateTime _lastDayDate = new DateTime();
                // The date is moved into last month before the helper is applied, as in
                // @LASTMONTH, so the result equals that range's end bound.
                _lastDayDate = ReservedWords.GetLastDayOfMonth(_date.AddMonths(-1));
                if (useDBDFormat == true)
                {
                    Value = delim + _lastDayDate.ToString("yyyy-MM-dd") + delim;
                    return Field + " " + ReturnOperator(Op) + " " + Value;
                }
                else
                {
                    Value = delim + _lastDayDate.ToString("d", ci) + delim;
                    return Field + " " + ReturnOperator(Op) + " " + Value;
                }
            }

            // Uses Environment.UserName, the account the server process runs under, not the
            // signed-in report user. @WRUSERNAME does not contain the text @USERNAME, so it is not
            // caught here.
            if (Value.ToUpper().Contains("@USERNAME"))
            {
                Value = Environment.UserName;
                // The raw name goes to ProcessValue without the date quote added by this method.
                return Field + " " + ReturnOperator(Op) + " " + ProcessValue(report, Value, Op, Table, FieldName, true);
            }

            if (Value.ToUpper().Contains("@WORKSTATION"))
            {
                // Name of the machine running this code, passed through ProcessValue.
                Value = Environment.MachineName;
                return Field + " " + ReturnOperator(Op) + " " + ProcessValue(report, Value, Op, Table, FieldName, true);
            }

            if (Value.ToUpper().Contains("@DOMAIN"))
            {
                // Domain of the process account, passed through ProcessValue.
                Value = Environment.UserDomainName;
                return Field + " " + ReturnOperator(Op) + " " + ProcessValue(report, Value, Op, Table, FieldName, true);
            }

            if (Value.ToUpper().Contains("@WRUSERNAME"))
            {
                // Looks up the signed-in user through userManager by currentUserId, blocking on
                // the async call with GetAwaiter().GetResult(). The lookup must find a user,
                // because UserName is read from the result directly.
                var _user = userManager.FindByIdAsync(currentUserId).GetAwaiter().GetResult();
                return Field + " " + ReturnOperator(Op) + " " + ProcessValue(report, _user.UserName, Op, Table, FieldName, true);
            }

            if (Value.ToUpper().Contains("@WREMAIL"))
            {
                // Same lookup, passing the user's Email to ProcessValue; it has the same need for
                // an existing user.
                var _user = userManager.FindByIdAsync(currentUserId).GetAwaiter().GetResult();
                return Field + " " + ReturnOperator(Op) + " " + ProcessValue(report, _user.Email, Op, Table, FieldName, true);
            }

            if (Value.ToUpper().Contains("@WRROLE"))
            {
                // Loads the user first because GetRolesAsync takes the user object, not the id.
                var _user = userManager.FindByIdAsync(currentUserId).GetAwaiter().GetResult();
                var _roles = userManager.GetRolesAsync(_user).GetAwaiter().GetResult();
                var _rolesr = "";
                foreach (var _r in _roles)
                {
                    // Each role is wrapped in single quotes and followed by a comma, so roles A
                    // and B build 'A','B', at this point.
                    _rolesr = _rolesr + "'" + _r + "',";
                }

                // TrimEnd removes the trailing comma, leaving 'A','B'; a user with no roles gives
                // an empty string.
                _rolesr = _rolesr.TrimEnd(",".ToCharArray());
                // The role list reaches ProcessValue already quoted and comma-separated, after
                // Field and the operator for Op.
                return Field + " " + ReturnOperator(Op) + " " + ProcessValue(report, _rolesr, Op, Table, FieldName, true);
            }

            // No reserved word matched, so the original Value is returned as is, with no Field or
            // operator in front, unlike every other return in this method.
            return Value;
        }
    }
}
