using Microsoft.Extensions.Logging;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Management;
using System.Text;
using static LoggingExtension;

/// <summary>
/// Provide Common Log values. If Field is not provided not string values will be rendered.
/// </summary>
public sealed class LogApplicationType
{
	public const string Scheduler = "Scheduler";
	public const string Executions = "Executions";
	public const string WebReports = "WebReports";
	public const string Background = "Background";
	public const string User = "User";
	public const string NotSet = "Not Set";
	public const string API = "API";
}

/// <summary>
/// Provide Common Log values. If Field is not provided not string values will be rendered.
/// </summary>
public sealed class LogErrorType
{
	public const string Info = "Info";
	public const string Error = "Error";
	public const string Success = "Success";
	public const string Warrning = "Warning";
}

/// <summary>
/// Inforamtion about action
/// TimeStamp: passed from client or set on save to dbo.LogAction,
/// Process: Main process group that is executing the step,
/// PID: Internal ID of the processing group, will eventually write into dbo("Session");
/// ApplicationType: Log type "logapplication" message includes which process call by Process(dbo.LogActionType.JobType);
/// ErrorType: "Error" if an exception was passed "Info" is anything else.
/// UserId: The User that initated the call
/// JobType: Typically only passed with logs associated with JobID
/// SessionID: What is the jobID if excuted by job
/// MemoryUsage: Amount of memory the system is using (future)
/// TableNames: List of files being processed (future)
/// ConnectionProfileID: Connection profile attached to log
///	ViewIds: Then current view being excuted (future)
/// </summary>
public class LogAction
{
	/// <summary>
	/// TimeStamp uses local time; Process is "pid - managed thread id", taken from the thread that
	/// builds the object.
	/// </summary>
	public LogAction()
	{
		TimeStamp = DateTime.Now;
		Process = Environment.ProcessId + " - " + Environment.CurrentManagedThreadId;
	}

	public DateTime? TimeStamp { get; set; }

	public string ApplicationType { get; set; }

	public string ErrorType { get; set; }

	public string Version { get; set; }

	public string Process { get; set; }

	public int Session { get; set; }

	public int MemoryUsage { get; set; }

	public int AvailableMemory { get; set; }

	public string UserId { get; set; }

	public int ErrorId { get; set; }

	public string JobType { get; set; }

	public int ConnectionProfileID { get; set; }

	public string ViewId { get; set; }

	public string Message { get; set; }
}

/// <summary>
/// Use logger to render info to about a User Login Entry
/// </summary>
public static class LoggingExtension
{
    /// <summary>
    /// Log details about application log
    /// </summary>
    /// <param name="logger"></param>
    /// <param name="ex"></param>
    /// <param name="message"></param>
    /// <param name="details"></param>
    public static void LogApplication(this ILogger logger, Exception ex, string message, LogAction details)
	{
		// Overload used for exceptions: always logs at Error level, with the current schedule
		// marker on both the message and details.Message.
		if (details != null)
		{
			message = ScheduleAttribution.ApplyCurrentScheduleToText(message);
			if (!string.IsNullOrEmpty(details.Message)) details.Message = ScheduleAttribution.ApplyCurrentScheduleToText(details.Message);

			StringBuilder scope = new StringBuilder();
			List<object> scopeArgs = new List<object>();

			if (details != null)
			{
				var memory = GetMemoryDetails();
				details.AvailableMemory = memory.availableMemory;
				// Private bytes divided by 1024 give KB, so 2,147,483,648 bytes is stored as
				// 2,097,152. The int cast wraps once the process passes about 2 TB.
				details.MemoryUsage = (int)(Process.GetCurrentProcess().PrivateMemorySize64 / 1024);
			}

			SetupLogScope(details, scope, scopeArgs);

			using (logger.BeginScope(scope.ToString(), scopeArgs.ToArray()))
			{
				// details.Message is used only when message is null; an empty message is still
				// logged as is.
				logger.LogError(ex, message ?? details.Message);
			}
		}
		else
		{
			// Without details only the application type is scoped, as "Not Set", and the entry
			// goes out at Error level.
			using (logger.BeginScope($"{{ApplicationType}}", LogApplicationType.NotSet))
			{
				logger.LogError(ex, message);
			}
		}
	}

	/// <summary>
	/// Log basic information about action.
	/// </summary>
	/// <param name="logger"></param>
	/// <param name="appType">type system action, see LogApplicationType for supported types: Eg. Not Set</param>
	/// <param name="message"></param>
	/// <param name="errorType">Level of the action see LogErrorType for supported types: Eg. Error, Info, Success, Warning</param>
	/// <param name="userId">Who user passed along with API call</param>
	/// <param name="connID">If Action is associated with prticular Connection passing ID</param>
	/// <param name="viewId">If the action is associated with a view, passing it to ViewId</param>
	/// <param name="errorId">If it is an error, passing error ID as refernce</param>
	/// <param name="version">System Version</param>
	public static void LogApplication(this ILogger logger, string message, string appType = null, string errorType = null, string userId = null, int connID = 0, string viewId = null, int errorId = 0, string version = null)
    {
		var memory = GetMemoryDetails();

		message = ScheduleAttribution.ApplyCurrentScheduleToText(message);
		// A userId holding "API_KEY" identifies a master key: the marker text is removed and the
		// rest moved into the message, so the entry carries no UserId.
		if (userId != null && userId.Contains("API_KEY"))
		{
			// Any schedule marker is now after this prefix, so ScheduleAttribution cannot read it
			// back from this message.
			message = "Master API KEY: " + userId.Replace("API_KEY", "") + " | " + message;
			userId = null;
		}

		// Missing types default to WebReports and Info; the entry is still written at Warning
		// level whatever ErrorType says.
		var details = new LogAction()
		{
			ApplicationType = appType ?? LogApplicationType.WebReports,
			ErrorType = errorType ?? LogErrorType.Info,
			Message = message,
			UserId = userId,
			ConnectionProfileID = connID,
			ViewId = viewId,
			ErrorId = errorId,
			Version = version,
			AvailableMemory = memory.availableMemory,
			MemoryUsage = (int)(Process.GetCurrentProcess().PrivateMemorySize64 / 1024)
		};

		if (details != null)
		{
			StringBuilder scope = new StringBuilder();
			List<object> scopeArgs = new List<object>();

			SetupLogScope(details, scope, scopeArgs);

			using (logger.BeginScope(scope.ToString(), scopeArgs.ToArray()))
			{
				logger.LogWarning(message ?? details.Message);
			}
		}
		else
		{
			using (logger.BeginScope($"{{ApplicationType}}", LogApplicationType.NotSet))
			{
				logger.LogWarning(message);
			}
		}
	}

	/// <summary>
	/// Log detailed output to application file (App Log). Used to keep my info to annonymous log structure.
	/// </summary>
	/// <param name="logger"></param>
	/// <param name="message"></param>
	/// <param name="details"></param>
	public static void LogApplication(this ILogger logger, string message, LogAction details)
	{
		// Like the exception overload but written at Warning level and without refreshing the
		// memory figures in details.
		if (details != null)
		{
			message = ScheduleAttribution.ApplyCurrentScheduleToText(message);
			if (!string.IsNullOrEmpty(details.Message)) details.Message = ScheduleAttribution.ApplyCurrentScheduleToText(details.Message);

			StringBuilder scope = new StringBuilder();
			List<object> scopeArgs = new List<object>();

			SetupLogScope(details, scope, scopeArgs);

			using (logger.BeginScope(scope.ToString(), scopeArgs.ToArray()))
			{
				logger.LogWarning(message ?? details.Message);
			}
		}
		else
		{
			using (logger.BeginScope($"{{ApplicationType}}", LogApplicationType.NotSet))
			{
				logger.LogWarning(message);
			}
		}
	}

	/// <summary>
	/// Sets of all the logging scopes for log
	/// </summary>
	/// <param name="details"></param>
	/// <param name="scope"></param>
	/// <param name="scopeArgs"></param>
	private static void SetupLogScope(LogAction details, StringBuilder scope, List<object> scopeArgs)
	{
		if (!string.IsNullOrEmpty(details.ApplicationType))
		{
			scope.Append("{ApplicationType}");
			scopeArgs.Add(details.ApplicationType);
		}

		if (details.AvailableMemory != 0 && details.AvailableMemory > 0)
		{
			scope.Append("{AvailableMemory}");
			scopeArgs.Add(details.AvailableMemory);
		}

		if (details.ConnectionProfileID != 0 && details.ConnectionProfileID > 0)
		{
			scope.Append("{ConnectionProfileID}");
			scopeArgs.Add(details.ConnectionProfileID);
		}

		if (details.ErrorId != 0 && details.ErrorId > 0)
		{
			scope.Append("{ErrorId}");
			scopeArgs.Add(details.ErrorId);
		}

		if (!string.IsNullOrEmpty(details.ErrorType))
		{
			scope.Append("{ErrorType}");
			scopeArgs.Add(details.ErrorType);
		}

		if (details.MemoryUsage != 0 && details.MemoryUsage > 0)
		{
			scope.Append("{MemoryUsage}");
			scopeArgs.Add(details.MemoryUsage);
		}

		if (!string.IsNullOrEmpty(details.Process))
		{
			scope.Append("{Process}");
			scopeArgs.Add(details.Process);
		}

		if (!string.IsNullOrEmpty(details.UserId))
		{
			scope.Append("{UserId}");
			scopeArgs.Add(details.UserId);
		}

		if (!string.IsNullOrEmpty(details.Version))
		{
			scope.Append("{Version}");
			scopeArgs.Add(details.Version);
		}

		if (!string.IsNullOrEmpty(details.ViewId))
		{
			scope.Append("{ViewId}");
			scopeArgs.Add(details.ViewId);
		}
	}

	/// <summary>
	/// Get the specifications on how much memory is left? (Future)
	/// </summary>
	/// <returns></returns>
	private static (int totalMemory, int availableMemory) GetMemoryDetails()
	{
		(int totalMemory, int availableMemory) memory = (0, 0);
		// Memory is queried through WMI only on Windows; elsewhere both figures stay 0, and
		// SetupLogScope then omits AvailableMemory.
		if (Environment.OSVersion.Platform == PlatformID.Unix || Environment.OSVersion.Platform == PlatformID.Other)
		{
			return memory;
		}

		foreach (ManagementObject WniPART in new ManagementObjectSearcher(new ObjectQuery("SELECT * FROM Win32_OperatingSystem")).Get())
		{
			// Win32_OperatingSystem reports these sizes in KB, the same unit as MemoryUsage.
			memory.totalMemory = (int)(ulong)WniPART["TotalVisibleMemorySize"];
			memory.availableMemory = (int)(ulong)WniPART["FreePhysicalMemory"];
		}

		return memory;
	}
}
