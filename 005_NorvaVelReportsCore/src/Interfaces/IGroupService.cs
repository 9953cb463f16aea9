/*
 * Groups a DataTable by the settings in a ViewInfo and returns a DataTable.
 */
using NorvaVel.Reports.Core.Models;
using NorvaVel.Reports.Core.Models.Views;
using System.Data;

namespace NorvaVel.Reports.Core.Interfaces
{
    public interface IGroupService
    {
        DataTable GroupBy(DataTable dataTable, ViewInfo viewInfo);
    }
}
