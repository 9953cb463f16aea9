/*
 * Declares how a DataSet and ViewInfo are bound into a DevExpress XtraReport, returning the
 * resulting report.
 */
using System.Data;
using NorvaVel.Reports.Core.Models.Connections;
using NorvaVel.Reports.Core.Models.Views;
using DevExpress.XtraReports.UI;

namespace NorvaVel.Reports.Core.Interfaces
{
    public interface IBindFRService
    {
        XtraReport BindReport(XtraReport report, DataSet dataSet, ViewInfo viewInfo);
    }
}
