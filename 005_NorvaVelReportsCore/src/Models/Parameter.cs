/*
 * Models for report prompt parameters and for the outcome of a queued work item. Parameter holds a
 * prompt's settings and its ValueList of ParameterValue pairs, and can render a pipe-joined
 * fingerprint of some of its members. ParameterType holds fixed string names for parameter kinds.
 * QueueWorkItemMetadata keeps descriptive text about a queued item plus a failure flag and a
 * result size, both read and written with atomic operations so several threads can touch them.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel.DataAnnotations;
using System.Linq;
using System.Threading;

namespace NorvaVel.Reports.Core.Models
{
    public class Parameter
    {
        /// <summary>
        /// Starts both lists empty rather than null and seeds the date, time and picker formats, so
        /// a new Parameter can be used before any of these are assigned.
        /// </summary>
        public Parameter()
        {
            this.INTempList = new List<string>();
            this.ValueList = new List<ParameterValue>();
            DateFormat = "yyyy-MM-dd";
            TimeFormat = "HH:mm:ss";
            DateTimePickerType = "Date";
        }

        public string Name { get; set; }

        public string Value { get; set; }

        public string QueryValue { get; set; }

        public string Type { get; set; }

        public string CrystalReportName { get; set; }

        public bool Dynamic { get; set; }

        public string DefaultValue { get; set; }

        public string DefaultQueryValue { get; set; }

        public bool ResetOnSearch { get; set; }

        public bool DynamicDefaultValue { get; set; }
        
        public bool UseQueryDefaultValueForScheduling { get; set; }

        public List<ParameterValue> ValueList { get; set; }

        public string DynamicQuery { get; set; }

        public string DataType { get; set; }

        public string ObjectIdentifier { get; set; }

        public string Description { get; set; }

        public int PromptPage { get; set; }

        public int Order { get; set; }

        public bool VariableFilter { get; set; }

        public bool Enabled { get; set; }

        public bool EnabledByParameter { get; set; }

        public string EnabledByExpression { get; set; }

        public string ByParameter { get; set; }

        public string ParameterValue { get; set; }

        public string PreviousVariableItem { get; set; }

        public bool AllowSuppressSQL { get; set; }

        public string SuppressValue { get; set; }

        public string SQLStatement { get; set; }

        public bool Required { get; set; }

        public string DialogType { get; set; }

        public bool AllowValueEdit { get; set; }

        public List<string> INTempList { get; set; }
        public bool RedactQuery { get; set; }

        public string DateTimePickerType { get; set; }
        public string DateFormat { get; set; }
        public string TimeFormat { get; set; }
        public string ConID { get; set; }

        public string InternalDefaultValueQuery { get; set; }
        public bool RestrictList { get; set; }
        public bool QueryOverride_Enabled { get; set; }
        public bool QueryOverride_Dynamic { get; set; }
        public string QueryOverride_Value { get; set; }
        public string QueryOverride_ParameterOverride { get; set; }
        public string QueryOverride_ParameterOverrideValue { get; set; }

		/// <summary>
		/// With forHash false this returns the object default, the full type name. With true it
		/// joins a fixed subset of members, each followed by "|", so the text ends in "|". Null
		/// strings add nothing, bools print as True or False and ints in decimal. Members left out,
		/// such as DefaultQueryValue, ValueList or SQLStatement, do not change the result. Example:
		/// Name "Region", Value "West" and QueryValue null give text starting "Region|West||".
		/// </summary>
		public string ToString(bool forHash)
		{
			if (!forHash)
				return base.ToString();
			return string.Concat(
				Name, "|",
				Value, "|",
				QueryValue, "|",
                Type, "|",
                CrystalReportName, "|",
                Dynamic, "|",
                DefaultValue, "|",
                DataType, "|",
                ObjectIdentifier, "|",
                Description, "|",
                PromptPage, "|",
                Order, "|",
                DataType, "|",
                VariableFilter, "|",
                Enabled, "|",
                EnabledByParameter, "|",
                ByParameter, "|"
			);
		}

	}
    /// <summary>
    /// String constants naming parameter kinds: combo box, plain value, date time picker and two IN
    /// forms.
    /// </summary>
    public sealed class ParameterType
    {
        public const string COMBOBOX = "Combobox";
        public const string VALUE = "Value";
        public const string DATETIMEPICKER = "Date Time Picker";
        public const string IN = "IN";
        public const string IN_NO_PARENTHESIS = "IN No Parenthesis";

    }
    public class ParameterValue
    {
        public string Value { get; set; }

        public string Description { get; set; }

        public string ValueColumnName { get; set; }

        public string DescriptionColumnName { get; set; }
    }

    public sealed class QueueWorkItemMetadata
    {
        /// <summary>
        /// Held as an int, 0 or 1, because Interlocked.Exchange has no bool overload. No method
        /// sets it back to 0.
        /// </summary>
        private int executionFailed;
        /// <summary>
        /// A value of -1 means no size has been recorded, and the getter turns any negative value
        /// into null.
        /// </summary>
        private long resultDataBytes = -1;

        public string ReportName { get; set; }
        public string ReportDescription { get; set; }
        public string ConnectionName { get; set; }
        public string UserId { get; set; }
        public string UserName { get; set; }
        public string QueueType { get; set; }
        public string Action { get; set; }

        public bool ExecutionFailed => Volatile.Read(ref executionFailed) == 1;

        public long? ResultDataBytes
        {
            get
            {
                // Interlocked.Read gives an untorn 64-bit read even where long writes are not
                // atomic.
                long bytes = Interlocked.Read(ref resultDataBytes);
                return bytes < 0 ? null : bytes;
            }
        }

        public void MarkExecutionFailed() => Interlocked.Exchange(ref executionFailed, 1);

        /// <summary>
        /// Null and negative inputs are ignored, so a later call can replace a recorded size but
        /// can never clear it. Example: SetResultDataBytes(2048) followed by
        /// SetResultDataBytes(null) leaves 2048.
        /// </summary>
        public void SetResultDataBytes(long? bytes)
        {
            if (bytes.HasValue && bytes.Value >= 0)
                Interlocked.Exchange(ref resultDataBytes, bytes.Value);
        }
    }
}
