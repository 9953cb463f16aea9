/*
 * Serves the user dashboard page as a plain view with no model, and only users in the Admin role
 * can reach it.
 */
using System;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Mvc;
using NorvaVel.Reports.Core.Interfaces;


namespace NorvaVel.Reports.Web.Controllers
{
    [Authorize(Roles = "Admin")]
    public class UserDashboardController : Controller
    {
        public IActionResult Index()
        {
            return View();
        }
    }
}
