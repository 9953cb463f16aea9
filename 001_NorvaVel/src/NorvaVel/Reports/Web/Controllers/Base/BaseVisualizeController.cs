using NorvaVel.Reports.Core.Interfaces;
using NorvaVel.Reports.Core.Models;
using NorvaVel.Reports.Core.Models.Options;
using NorvaVel.Reports.Core.Models.Views;
using NorvaVel.Reports.Web.Extensions;
using NorvaVel.Reports.Web.Models;
using DevExpress.XtraReports.UI;
using Microsoft.AspNetCore.DataProtection;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Mvc;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;
using System;
using System.Collections.Generic;
using System.Data;
using System.Dynamic;
using System.Linq;
using System.Security.Claims;
using System.Security.Cryptography;

namespace NorvaVel.Reports.Web.Controllers.Base
{
	/// <summary>
	/// Base of the report viewer controllers. MemoryReport opens an in-memory run, Report a stored
	/// result (by protected storageId/roleId, or by short url as id), PreviewReport a stored PRNX
	/// file by short url; each checks the user's rights first and otherwise shows the controller's
	/// PermissionDenied view. Viewer views: "Report" (Finished Report, model the bound XtraReport),
	/// "Visualize" (dashboard, model the dashboard id), "Grid" (Detail Grid / Summary Grid, model
	/// the DataTable). ViewData["ViewerChat"] is the model of the Shared/_ViewerChat partial, null
	/// when the user may not chat.
	/// </summary>
	public abstract class BaseVisualizeController : BaseController
	{
		private static readonly string[] ReportTypes = { "Detail Grid", "Summary Grid", "Finished Report", "Visualize" };

		protected readonly ILogger logger;
		protected readonly IDataStoragesService dataStoragesService;
		protected readonly IAvailableReports availableReports;
		protected readonly IBindFRService bindFRService;
		protected readonly IDataProtector dataProtector;
		protected readonly IHttpContextAccessor httpContext;
		protected readonly IView viewService;
		protected readonly APISettingsOptions apiSettings;

		protected BaseVisualizeController(ILogger logger, IParametersService parametersService, IDataProtectionProvider provider, IKeyVaultService vaultService, IHttpContextAccessor httpContext, IDataStoragesService dataStoragesService, IView viewService, IBindFRService bindFRService, IAvailableReports availableReports, IConfiguration configuration, IOptionsSnapshot<APISettingsOptions> apiSettingsOptions)
		{
			this.logger = logger;
			this.dataStoragesService = dataStoragesService;
			this.availableReports = availableReports;
			this.bindFRService = bindFRService;
			// The purpose the Reports and Parameters controllers protect the ids of their links with.
			this.dataProtector = provider.CreateProtector(vaultService.KeyControllers);
			this.httpContext = httpContext;
			this.viewService = viewService;
			this.apiSettings = apiSettingsOptions.Value;
		}

		[HttpGet]
		public IActionResult MemoryReport(string id, [FromQuery] string type)
		{
			type = VerifyType(type);
			string userId = User?.FindFirstValue(ClaimTypes.NameIdentifier);
			DataStorageViewModel details = dataStoragesService.GetDataStorageDetailsFromMemory(id);
			if (details == null || string.IsNullOrEmpty(type) || !availableReports.GetRights(details.ReportViewId, userId).EnabledTypes.Contains(type))
				return View("PermissionDenied");

			return ShowReport(details, type, id, null, null, true, userId);
		}

		[HttpGet]
		public IActionResult Report(string id, [FromQuery] string storageId, [FromQuery] string roleId, [FromQuery] string type)
		{
			type = VerifyType(type);
			string userId = User?.FindFirstValue(ClaimTypes.NameIdentifier);
			DataStorageViewModel details = GetDataStorageDetailsBaseOnURL(id, storageId, roleId);
			if (details == null || string.IsNullOrEmpty(type) || !dataStoragesService.ValidateUserAccess(details.Id, details.RoleId, userId).Succeeded
				|| !availableReports.GetRights(details.ReportViewId, userId, details.Id).EnabledTypes.Contains(type))
				return View("PermissionDenied");

			return ShowReport(details, type, id, storageId, roleId, false, userId);
		}

		[HttpGet]
		public IActionResult PreviewReport(string id)
		{
			string userId = User?.FindFirstValue(ClaimTypes.NameIdentifier);
			DataStorageViewModel details = GetDataStorageDetailsBaseOnURL(id, null, null);
			if (details == null || !dataStoragesService.ValidateUserAccess(details.Id, details.RoleId, userId).Succeeded)
				return View("PermissionDenied");

			DownloadFile file = dataStoragesService.GetFileForDownload(details.Id);
			if (file?.Extension != ".PRNX")
				return View("PermissionDenied");

			XtraReport report = new XtraReport();
			report.PrintingSystem.LoadDocument(file.Output);
			return View("Report", report);
		}

		/// <summary>
		/// Returns the report type as the rights name it ("Detail Grid", "Summary Grid", "Finished
		/// Report", "Visualize"), matched ignoring case and outer spaces; any other value gives "".
		/// </summary>
		protected static string VerifyType(string type)
		{
			return ReportTypes.FirstOrDefault(t => string.Equals(t, type?.Trim(), StringComparison.OrdinalIgnoreCase)) ?? string.Empty;
		}

		/// <summary>
		/// A stored result by its protected storageId (and roleId, for a role's result), else by its
		/// short url (id); null when neither is given, an id does not unprotect or nothing is stored.
		/// </summary>
		protected DataStorageViewModel GetDataStorageDetailsBaseOnURL(string id, string storageId, string roleId)
		{
			try
			{
				if (!string.IsNullOrEmpty(storageId))
					return dataStoragesService.GetDataStorageDetails(dataProtector.Unprotect(storageId), string.IsNullOrEmpty(roleId) ? null : dataProtector.Unprotect(roleId));

				return string.IsNullOrEmpty(id) ? null : dataStoragesService.GetDataStorageDetails(id);
			}
			catch (Exception e) when (e is CryptographicException || e is ArgumentNullException)
			{
				return null;
			}
		}

		/// <summary>
		/// Members of the "Beltalor Analysis" role may use the viewer chat.
		/// </summary>
		protected bool HasViewerChatAccess()
		{
			return httpContext.IsInRole("Beltalor Analysis");
		}

		/// <summary>
		/// Loads the view's finished report layout; false (logged) when the view has none or it does
		/// not load.
		/// </summary>
		protected bool TryLoadFinishedReportLayout(ViewInfo viewInfo, string reportName, string reportViewId, object connectionProfileId, string userId, out XtraReport report)
		{
			report = null;
			int connectionId = connectionProfileId is int value ? value : 0;
			using var layout = viewInfo?.FinishedReportStream;
			if (layout == null)
			{
				logger.LogApplication("No finished report layout: " + reportName, "WebReports", "Warning", userId, connectionId, reportViewId);
				return false;
			}

			try
			{
				XtraReport loaded = new XtraReport();
				DevExpress.Utils.DeserializationSettings.InvokeTrusted(() => loaded.LoadLayoutFromXml(layout));
				report = loaded;
				return true;
			}
			catch (Exception e)
			{
				logger.LogApplication(e, "Error loading the finished report layout: " + reportName, new LogAction
				{
					ApplicationType = "WebReports",
					ErrorType = "Error",
					UserId = userId,
					ConnectionProfileID = connectionId,
					ViewId = reportViewId
				});
				return false;
			}
		}

		/// <summary>
		/// One ExpandoObject per row, keyed by column name; DBNull becomes null.
		/// </summary>
		protected static List<dynamic> ConvertDataTableToDynamictList(DataTable table)
		{
			var list = new List<dynamic>();
			foreach (DataRow row in table.Rows)
			{
				IDictionary<string, object> item = new ExpandoObject();
				foreach (DataColumn column in table.Columns)
					item[column.ColumnName] = row.IsNull(column) ? null : row[column];
				list.Add(item);
			}
			return list;
		}

		/// <summary>
		/// The dashboard id and the chat model carry the same values ViewerChat rebuilds them from,
		/// so its export finds the dashboard shown here.
		/// </summary>
		private IActionResult ShowReport(DataStorageViewModel details, string type, string id, string storageId, string roleId, bool inMemory, string userId)
		{
			ViewData["Title"] = details.ReportName;
			var chat = new ViewerChatViewModel { Id = id, StorageId = storageId, RoleId = roleId, Type = type, InMemory = inMemory };
			if (type == "Visualize")
			{
				ViewData["ViewerChat"] = CreateViewerChat(chat, type, details.ReportName);
				string dashboardId = new ReportIdentifier(details.ReportName, details.ReportViewId, inMemory ? "InMemory" : details.IsRole ? "Role" : "User",
					inMemory ? userId : details.Id, type, inMemory, id).ToString();
				return View("Visualize", dashboardId);
			}

			DataSet dataSet = (inMemory ? dataStoragesService.GetStorageDataTableFromMemory(id) : dataStoragesService.GetStorageDataTable(details.Id)) ?? new DataSet();
			if (type != "Finished Report")
				return View("Grid", dataSet.Tables[type == "Detail Grid" ? "Details" : "Summary"] ?? new DataTable());

			ViewInfo viewInfo = viewService.GetView(details.ReportName, userId);
			IEnumerable<Parameter> parameters = inMemory ? dataStoragesService.GetParametersValuesFromMemory(id) : dataStoragesService.GetParametersValues(details.Id, details.RoleId);
			foreach (Parameter parameter in parameters ?? Enumerable.Empty<Parameter>())
			{
				Parameter viewParameter = viewInfo.Parameters.FirstOrDefault(p => p.Name == parameter.Name);
				if (viewParameter != null)
					viewParameter.Value = parameter.QueryValue;
			}

			if (!TryLoadFinishedReportLayout(viewInfo, details.ReportName, details.ReportViewId, details.ConnectionProfileId, userId, out XtraReport report))
				return NotFound("The finished report layout could not be loaded.");

			// The report binds to the one table its view names; any other value keeps both.
			string otherTable = viewInfo.FinishedReportDatatable == "Details" ? "Summary" : viewInfo.FinishedReportDatatable == "Summary" ? "Details" : null;
			if (otherTable != null && dataSet.Tables.Contains(otherTable))
				dataSet.Tables.Remove(otherTable);
			report = bindFRService.BindReport(report, dataSet, viewInfo);

			ViewData["ViewerChat"] = CreateViewerChat(chat, type, details.ReportName);
			return View("Report", report);
		}

		private ViewerChatViewModel CreateViewerChat(ViewerChatViewModel chat, string viewerType, string reportName)
		{
			if (!HasViewerChatAccess())
				return null;

			chat.ViewerType = viewerType;
			chat.Enabled = !string.IsNullOrWhiteSpace(apiSettings?.Beltalor_APIKey);
			chat.DisabledReason = chat.Enabled ? null : "Viewer chat is not configured. Add a Beltalor API key in Configuration > Settings.";
			chat.Title = "Ask Beltalor";
			chat.Subtitle = reportName;
			chat.MessagePlaceholder = viewerType == "Visualize" ? "Ask about this dashboard" : "Ask about this report";
			chat.MaxMessages = Math.Max(apiSettings?.Beltalor_MaxMessages ?? 0, 1);
			return chat;
		}
	}
}
