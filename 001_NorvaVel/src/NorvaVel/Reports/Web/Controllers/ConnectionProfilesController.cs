using NorvaVel.Reports.Core.Interfaces;
using NorvaVel.Reports.Core.Models.Connections;
using NorvaVel.Reports.Web.Controllers.Base;
using DevExtreme.AspNet.Data;
using DevExtreme.AspNet.Mvc;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;
using Microsoft.Extensions.Logging;
using System;
using System.Security.Claims;
using System.Threading.Tasks;

namespace NorvaVel.Reports.Web.Controllers
{
    /// <summary>
    /// Admin page of the connection profiles: a grid of the profiles (no credentials), the
    /// Partials/_ConnectionDetails form of one profile, save, delete and a test of a saved profile.
    /// </summary>
    [Authorize(Roles = "Admin")]
    public class ConnectionProfilesController : BaseController
    {
        readonly IConnectionProfileService connectionProfileService;
        readonly IQueryService queryService;
        readonly ILogger<ConnectionProfilesController> logger;

        public ConnectionProfilesController(IConnectionProfileService connectionProfileService, IQueryService queryService, ILogger<ConnectionProfilesController> logger)
        {
            this.connectionProfileService = connectionProfileService;
            this.queryService = queryService;
            this.logger = logger;
        }

        public IActionResult Index()
        {
            return View();
        }

        [HttpPost, ValidateAntiForgeryToken]
        public async Task<object> GetConnectionProfiles(DataSourceLoadOptions loadOptions)
        {
            return DataSourceLoader.Load(await connectionProfileService.GetConnectionProfileSummariesAsync(), loadOptions);
        }

        /// <summary>
        /// The form of the profile with this id, or of a new profile when id is 0; a connection type
        /// replaces the profile's, so the form shows the fields of the type chosen.
        /// </summary>
        [HttpPost, ValidateAntiForgeryToken]
        public IActionResult ConnectionDetails(int id, string connectionType)
        {
            var model = id > 0 ? connectionProfileService.GetConnectionProfile(id) : new ConnectionProfileViewModel();
            if (model == null)
            {
                return NotFound();
            }

            if (!string.IsNullOrEmpty(connectionType))
            {
                model.ConnectionType = connectionType;
            }

            return PartialView("Partials/_ConnectionDetails", model);
        }

        /// <summary>
        /// Adds the profile when ConnectionProfileId is 0, else updates it, keeping the stored password
        /// when none is posted (the form does not show it); answers the profile's id.
        /// </summary>
        [HttpPost, ValidateAntiForgeryToken]
        public IActionResult SaveConnectionProfile(ConnectionProfileViewModel model)
        {
            try
            {
                if (String.IsNullOrWhiteSpace(model.ProfileName) || String.IsNullOrWhiteSpace(model.ConnectionType))
                {
                    throw new Exception("Profile Name and Connection Type are required!");
                }

                if (model.ConnectionProfileId > 0)
                {
                    model.Password ??= connectionProfileService.GetConnectionProfile(model.ConnectionProfileId)?.Password;
                    connectionProfileService.UpdateConnectionProfiles(model);
                }
                else
                {
                    connectionProfileService.AddConnectionProfiles(model);
                }

                logger.LogApplication($"{nameof(ConnectionProfilesController)} | Saved connection profile: {model.ProfileName}", "WebReports", null, User?.FindFirstValue(ClaimTypes.NameIdentifier));
                return Ok(model.ConnectionProfileId);
            }
            catch (Exception ex)
            {
                return BadRequest(ex.InnerException?.Message ?? ex.Message);
            }
        }

        [HttpPost, HttpDelete, ValidateAntiForgeryToken]
        public IActionResult DeleteConnectionProfile(int key)
        {
            try
            {
                if (key > 0)
                {
                    connectionProfileService.DeleteConnectionProfiles(key);
                    logger.LogApplication($"{nameof(ConnectionProfilesController)} | Deleted connection profile: {key}", "WebReports", null, User?.FindFirstValue(ClaimTypes.NameIdentifier));
                }

                return Ok();
            }
            catch (Exception ex)
            {
                return BadRequest(ex.InnerException?.Message ?? ex.Message);
            }
        }

        /// <summary>
        /// Opens the saved profile of this name through IQueryService.CheckConnection.
        /// </summary>
        [HttpPost, ValidateAntiForgeryToken]
        public IActionResult TestConnection(string profileName)
        {
            string result;
            try
            {
                result = queryService.CheckConnection(profileName);
            }
            catch (Exception ex)
            {
                result = ex.Message;
            }

            if (string.Equals(result, "Success", StringComparison.OrdinalIgnoreCase))
            {
                return Ok();
            }

            logger.LogApplication($"{nameof(ConnectionProfilesController)} | Error testing connection: {result}",
                "WebReports", null, User?.FindFirstValue(ClaimTypes.NameIdentifier), 0, null, 66);
            return StatusCode(422, result);
        }
    }
}
