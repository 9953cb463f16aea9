/*
 * Admin-only MVC controller that serves a report page and the DevExtreme data endpoints its
 * widgets call. Each data action builds an in-memory collection and hands it, with the client's
 * DataSourceLoadOptions, to DataSourceLoader.Load, which applies the requested paging, sorting and
 * filtering to that collection. GetData reads a "query" value through the base class's
 * GetParameter, and GetTreeData returns a flat parent/child list shaped by TreeItem.
 */
using AutoMapper;
using NorvaVel.Reports.Core.Interfaces;
using NorvaVel.Reports.Database.Entities;
using NorvaVel.Reports.Web.Controllers.Base;
using DevExpress.AspNetCore.Reporting;
using DevExpress.DataAccess.Web;
using DevExtreme.AspNet.Data;
using DevExtreme.AspNet.Mvc;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.DataProtection;
using Microsoft.AspNetCore.Mvc;
using Microsoft.Extensions.Options;
using System.Data;

namespace NorvaVel.Reports.Web.Controllers
{
    /// <summary>
    /// The role check covers every action, so only users in the Admin role reach any endpoint
    /// below.
    /// </summary>
    [Authorize(Roles = "Admin")]
    public class DynamicReportsController : BaseVisualizeController
    {
        /// <summary>
        /// The constructor keeps no state of its own and forwards every dependency to
        /// BaseVisualizeController.
        /// </summary>
        public DynamicReportsController(ILogger<VisualizeController> logger,
            IParametersService parametersService,
            IDataProtectionProvider provider,
            IKeyVaultService vaultService,
            IHttpContextAccessor httpContext,
            IDataStoragesService dataStoragesService,
            IView viewService,
            IBindFRService bindFRService,
            IAvailableReports availableReports,
            IConfiguration configuration,
            IOptionsSnapshot<Core.Models.Options.APISettingsOptions> apiSettingsOptions) : base(logger, parametersService, provider, vaultService, httpContext, dataStoragesService, viewService, bindFRService, availableReports, configuration, apiSettingsOptions)
        {

        }

        public IActionResult Index()
        {
            return View();
        }

        [HttpPost]
        [ValidateAntiForgeryToken]
        public IActionResult SubmitQuestion(string question, string selectedIds)
        {
            var sqlQuery = "SELECT * FROM GOD_MODE";

            return Ok(sqlQuery);
        }

        [HttpPost]
        [ValidateAntiForgeryToken]
        public object GetTreeData(DataSourceLoadOptions loadOptions)
        {
            // Flat list where ParentId names another item's Id and 0 marks a root, so the tree
            // widget builds two roots, Id 1 with five children (2 to 6) and Id 7 with four
            // children (8 to 11).
            var items = new List<TreeItem>
            {
                new TreeItem { Id = 1, ParentId = 0, Name = "Item 1" },
                new TreeItem { Id = 2, ParentId = 1, Name = "Item 2" },
                new TreeItem { Id = 3, ParentId = 1, Name = "Item 3" },
                new TreeItem { Id = 4, ParentId = 1, Name = "Item 4" },
                new TreeItem { Id = 5, ParentId = 1, Name = "Item 5" },
                new TreeItem { Id = 6, ParentId = 1, Name = "Item 6" },
                new TreeItem { Id = 7, ParentId = 0, Name = "Item 7" },
                new TreeItem { Id = 8, ParentId = 7, Name = "Item 9" },
                new TreeItem { Id = 9, ParentId = 7, Name = "Item 10" },
                new TreeItem { Id = 10, ParentId = 7, Name = "Item 11" },
                new TreeItem { Id = 11, ParentId = 7, Name = "Item 12" }
            };
            // The load options are applied to the in-memory list; for example, a request with skip
            // 2 and take 3 returns the items with Id 3, 4 and 5.
            return DataSourceLoader.Load(items, loadOptions);

        }
        [HttpPost]
        public IActionResult GetDataResult()
        {
            // Returns the _Data partial's markup with no model, for the client to insert into the
            // page.
            return PartialView("Partials/_Data");
        }
        [HttpPost]
        [ValidateAntiForgeryToken]
        public object GetData(DataSourceLoadOptions loadOptions)
        {
            // GetParameter comes from the base controller; a null result decides below whether the
            // table gets any rows.
            var query = GetParameter<string>("query");
            
            // The column names and types set the field names and value types of each row the grid
            // receives.
            var newTable = new DataTable("Details");
            newTable.Columns.Add(new DataColumn("Id", typeof(int)));
            newTable.Columns.Add(new DataColumn("Name", typeof(string)));
            newTable.Columns.Add(new DataColumn("Desc", typeof(string)));

            // Rows are added only when a query value was supplied; without one the table stays
            // empty and the grid receives no rows.
            if (query is not null)
            {
                newTable.Rows.Add(1, "Test 1", "Test Desc ");
                newTable.Rows.Add(2, "Test 3", "Test Desc ");
            }

            // Convert the DataTable to Dynamic List
            var list = ConvertDataTableToDynamictList(newTable);

            // Paging, sorting and filtering from loadOptions run over the converted list in
            // memory.
            return DataSourceLoader.Load(list, loadOptions);
        }
    }

    /// <summary>
    /// Row shape for GetTreeData; ParentId 0 marks a root, and any other value must match an
    /// existing Id for the item to be nested.
    /// </summary>
    public class TreeItem
    {
        public int Id { get; set; }
        public int ParentId { get; set; }
        public string Name { get; set; }
    }

}
