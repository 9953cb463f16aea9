/*
 * Turns a DataSet into one DataTable according to a ViewInfo.
 */
using NorvaVel.Reports.Core.Models.Views;
using System.Data;

namespace NorvaVel.Reports.Core.Interfaces
{
    public interface IVoVService
    {
        DataTable ProcessVoVDS(DataSet dsVoV, ViewInfo viewInfo);
    }
}
