/*
 * A private nested data holder with four string properties, visible only inside the import
 * service, with no logic or validation of its own.
 */
using NorvaVel.Reports.Core.Interfaces;
using NorvaVel.Reports.Core.Models;
using NorvaVel.Reports.Core.Models.Connections;
using NorvaVel.Reports.Database;
using NorvaVel.Reports.Database.Entities;
using Microsoft.Extensions.Caching.Memory;
using System.Text.Json;
using System.Text.Json.Nodes;

namespace NorvaVel.Reports.Services
{
	public partial class WebReportsImportService : IWebReportsImportService
	{
		private sealed partial class TenantRegistrationData
		{
			public string LicenseKey { get; set; }

			public string EmailDomain { get; set; }

			public string Status { get; set; }

			public string UniqueId { get; set; }
		}
	}
}
