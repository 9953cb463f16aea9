/*
 * Collects the string constants the services compare against: cache key text, role names, a claim
 * type, report and connection-profile type names, a delimiter and task-queue names. The nested
 * sealed classes only group constants and are never instantiated here. Only ReportType.IsValid and
 * ConnectionProfileType.DefaultList hold logic.
 */
using NorvaVel.Reports.Core.Models;
using System.Collections.Generic;
using System.Runtime;

namespace NorvaVel.Reports.Services
{
	public sealed class WebReportsKeys
	{
		public sealed class Cache
		{
			public const string PARAMTERS = "PARAMTERS_";
		}

		public sealed class Roles
		{
			/// <summary>
			/// RoleAdmin and Admin are distinct role names, and both appear in Default.
			/// </summary>
			public const string ROLE_ADMIN = "RoleAdmin";

			public const string ADMIN = "Admin";

			public const string BELTALOR_ANALYSIS = "Beltalor Analysis";

			public const string USER = "User";

			public const string PUBLISHER = "Publisher";

			public const string SCHEDULER = "Scheduler";

			public const string QUEUE = "Queue";

			public const string API = "API";

			public const string API_KEY = "API_KEY";

			/// <summary>
			/// Default lists eight role names written as literals equal to the constants above.
			/// API_KEY is not among them, so anything iterating Default leaves that role out.
			/// </summary>
			public static readonly string[] Default =
			[
				"Admin",
				"RoleAdmin",
				"Beltalor Analysis",
				"User",
				"Publisher",
				"Scheduler",
				"Queue",
				"API"
			];
		}

		public sealed class Claims
		{
			/// <summary>
			/// The dotted prefix is part of the claim type value, so it must match exactly wherever
			/// the claim is read or issued.
			/// </summary>
			public const string FORCE_PASSWORD_CHANGE = "NorvaVel.ForcePasswordChange";
		}

		public sealed class ReportType
		{
			public const string FINISHED = "Finished Report";

			public const string VISUALIZE = "Visualize";

			public const string DETAIL_GRID = "Detail Grid";

			public const string SUMMARY_GRID = "Summary Grid";

			public const string IN_MEMORY = "InMemory";

			/// <summary>
			/// Compares ignoring case under the current culture and accepts exactly the five names
			/// above, e.g. "detail grid" returns true, while null or "Grid" returns false.
			/// </summary>
			public static bool IsValid(string type)
			{
				if (string.Equals(FINISHED, type, System.StringComparison.CurrentCultureIgnoreCase) || string.Equals(VISUALIZE, type, System.StringComparison.CurrentCultureIgnoreCase) || string.Equals(DETAIL_GRID, type, System.StringComparison.CurrentCultureIgnoreCase) || string.Equals(SUMMARY_GRID, type, System.StringComparison.CurrentCultureIgnoreCase))
				{
					return true;
				}
				return string.Equals(IN_MEMORY, type, System.StringComparison.CurrentCultureIgnoreCase);
			}
		}

		public sealed class StaticSplit
		{
			public const string SPLITSTRING = "Br!dgeW0rksSplITSTRING";
		}

		public sealed class ConnectionProfileType
		{
			public const string DATASENT = "Datasent";

			public const string INTER_ACE = "InterProse ACE";

			public const string INTERSYSTEM_IRIS = "InterSystems IRIS";

			public const string INTERSYSTEM_DEEPSEE = "InterSystems DeepSee";

			public const string INTERSYSTEM_CACHE = "InterSystems Caché";

			public const string INTERSYSTEM_BI = "InterSystems IRIS BI";

			public const string INTERSYSTEM_HEALTH = "InterSystems IRIS for Health";

			public const string MYSQL = "MySQL";

			public const string SQL_CLIENT = "SQL Client";

			public const string MICROSOFT_ODBC = "Microsoft OLE DB for ODBC";

			public const string STANDARD_ODBC = "Standard ODBC";

			public const string SELECT_PLATFORM = "Select Platform";

			public const string REVQ_SAAS = "RevQ SaaS";

			public const string ROCKETU2 = "Rocket U2";

			public const string SNOWFLAKE = "Snowflake";

			public const string ORACLE = "Oracle";

			/// <summary>
			/// Because the property is expression-bodied, every access builds a new list of sixteen
			/// items. Each connection-profile constant appears once, with Id and Name both set to
			/// it, in the order written.
			/// </summary>
			public static IEnumerable<Item> DefaultList => new List<Item>
			{
				new Item
				{
					Id = DATASENT,
					Name = DATASENT
				},
				new Item
				{
					Id = INTER_ACE,
					Name = INTER_ACE
				},
				new Item
				{
					Id = INTERSYSTEM_CACHE,
					Name = INTERSYSTEM_CACHE
				},
				new Item
				{
					Id = INTERSYSTEM_DEEPSEE,
					Name = INTERSYSTEM_DEEPSEE
				},
				new Item
				{
					Id = INTERSYSTEM_IRIS,
					Name = INTERSYSTEM_IRIS
				},
				new Item
				{
					Id = INTERSYSTEM_BI,
					Name = INTERSYSTEM_BI
				},
				new Item
				{
					Id = INTERSYSTEM_HEALTH,
					Name = INTERSYSTEM_HEALTH
				},
				new Item
				{
					Id = MYSQL,
					Name = MYSQL
				},
				new Item
				{
					Id = MICROSOFT_ODBC,
					Name = MICROSOFT_ODBC
				},
				new Item
				{
					Id = ORACLE,
					Name = ORACLE
				},
				new Item
				{
					Id = REVQ_SAAS,
					Name = REVQ_SAAS
				},
				new Item
				{
					Id = ROCKETU2,
					Name = ROCKETU2
				},
				new Item
				{
					Id = SELECT_PLATFORM,
					Name = SELECT_PLATFORM
				},
				new Item
				{
					Id = SNOWFLAKE,
					Name = SNOWFLAKE
				},
				new Item
				{
					Id = STANDARD_ODBC,
					Name = STANDARD_ODBC
				},
				new Item
				{
					Id = SQL_CLIENT,
					Name = SQL_CLIENT
				}
			};
		}

		/// <summary>
		/// WindowsAuthenticationService asks its factory for the literal BackgroundTaskQueue, which
		/// has to equal the first constant here.
		/// </summary>
		public sealed class TaskQueueTypes
		{
			public const string BackgroundTaskQueue = "BackgroundTaskQueue";

			public const string SchedulerTaskQueue = "SchedulerTaskQueue";

			public const string QueueDownloadTaskQueue = "QueueDownloadTaskQueue";
		}
	}
}
