/*
 * Stores and looks up custom dashboard definitions in the Reports table through the Entity
 * Framework context. Lookups match a dashboard by its ViewId and only among rows flagged
 * IsCustomDashboard. MaintainReport inserts or overwrites the stored definition for a ViewId,
 * wrapping it in version and start/end markers and saving it as UTF-8 bytes. The calling user's id
 * is read once when the service is built and passed to every log entry it writes.
 */
using NorvaVel.Reports.Core.Extensions;
using NorvaVel.Reports.Core.Interfaces;
using NorvaVel.Reports.Database;
using NorvaVel.Reports.Database.Entities;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Identity;
using Microsoft.EntityFrameworkCore;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Security.Claims;
using System.Text;

namespace NorvaVel.Reports.Services
{
    public class ReportService : IReportService
    {
        private readonly WebReportsDatabaseContext dbContext;
        private readonly Microsoft.Extensions.Logging.ILogger<ReportService> logger;
        /// <summary>
        /// Null when the service is built outside an HTTP request or the user has no NameIdentifier
        /// claim; it is captured once in the constructor, so an instance keeps the id of the
        /// request that created it.
        /// </summary>
        private readonly string? currentUserId;
        private readonly IHttpContextAccessor? httpContext;
        private readonly UserManager<IdentityUser>? userManager;
        private readonly RoleManager<IdentityRole>? roleManager;
        private readonly IConnectionProfileService connectionProfileService;
        public ReportService(
            WebReportsDatabaseContext dbContext,
            Microsoft.Extensions.Logging.ILogger<ReportService> logger,
            UserManager<IdentityUser> userManager,
            RoleManager<IdentityRole> roleManager,
            IConnectionProfileService connectionProfileService,
            IHttpContextAccessor httpContext)
        {
            this.dbContext = dbContext;
            this.logger = logger;
            this.httpContext = httpContext;
            this.userManager = userManager;
            this.roleManager = roleManager;
            this.connectionProfileService = connectionProfileService;
            currentUserId = httpContext?.HttpContext?.User?.FindFirstValue(System.Security.Claims.ClaimTypes.NameIdentifier);
        }
        public IDictionary<string, string> GetAvailableDashboardsID()
        {
            // Maps each custom dashboard's ViewId to its Name; two custom dashboards with the same
            // ViewId make ToDictionary throw ArgumentException.
            return dbContext.Reports.Where(r => r.IsCustomDashboard).ToDictionary(s => s.ViewId, r => r.Name);
        }

        public bool IsCustomDashboardDefined(string dashboardID)
        {
            return dbContext.Reports.Where(r => r.ViewId == dashboardID && r.IsCustomDashboard).FirstOrDefault() is not null;
        }
        public string GetCustomDashboardName(string dashboardID)
        {
            // Returns null when no custom dashboard has this ViewId, the same case in which
            // IsCustomDashboardDefined returns false.
            return dbContext.Reports.Where(r => r.ViewId == dashboardID && r.IsCustomDashboard).FirstOrDefault()?.Name;
        }

        public void MaintainReport(string uniqueId, string dashboardName, string dashboardDefinition)
        {
            logger.LogApplication($"ReportService | MaintainReport:{dashboardName}", errorId: 80, appType: "Background", userId: currentUserId);
            // The stored text is four parts joined by newlines: the !!Version!! marker followed by
            // this assembly's version, the !!StartVisualizeData!! marker, the caller's definition
            // unchanged, and the !!EndVisualizeData!! marker.
            var beltalorDashboardDefinition = $"!!Version!!{typeof(ReportService).Assembly.GetName().Version}{Environment.NewLine}!!StartVisualizeData!!{Environment.NewLine}{dashboardDefinition}{Environment.NewLine}!!EndVisualizeData!!";
            try
            {

                // Only custom dashboards are matched, so a non-custom report with the same ViewId
                // is never overwritten here.
                var dbReport = dbContext.Reports.Where(r => r.ViewId == uniqueId && r.IsCustomDashboard).FirstOrDefault();
                if (dbReport == null)
                {
                    var newDbReport = new Report
                    {
                        ViewId = uniqueId,
                        Name = dashboardName,
                        Category = "Custom Dashboard Design",
                        Description = "Custom Dashboard Design",
                        IsCustomDashboard = true,
                        Definition = Encoding.UTF8.GetBytes(beltalorDashboardDefinition)
                    };

                    dbContext.Reports.Add(newDbReport);
                }
                else
                {
                    // An existing row keeps its Name, Category and Description; only the wrapped
                    // definition is replaced, so a new dashboardName passed here is not stored.
                    dbReport.Definition = Encoding.UTF8.GetBytes(beltalorDashboardDefinition);
                    dbContext.Reports.Update(dbReport);
                }

                // Nothing reaches the database until this call; an add or update that fails here
                // is caught below.
                dbContext.SaveChanges();
            }
            catch (Exception ex)
            {
                logger.LogApplication($"Error : ReportService | Error MaintainReport: " + ex.Message, appType: "Executions", errorType: "Error", userId: currentUserId);
                // The failure is logged with the current user id and rethrown unchanged, so
                // callers still see the original exception and stack.
                throw;
            }
        }
    }
}
