// Stand-in for the DevExpress report designer service (no registry serves it): what the designer controller is constructed with.
namespace DevExpress.AspNetCore.Reporting.ReportDesigner.Native.Services;

public interface IReportDesignerMvcControllerService
{
}

public class ReportDesignerMvcControllerService : IReportDesignerMvcControllerService
{
}
