using NorvaVel.Reports.Core.Models;
using Xunit;

namespace NorvaVel.Reports.Tests;

public class ReportIdentifierTests
{
    [Fact]
    public void DashboardIdRoundTripsAndShortKeysAreRefused()
    {
        var id = new ReportIdentifier("Sales", "12", "Storage", "abc", "Visualize", true, "xyz").ToString();

        Assert.True(ReportIdentifier.IsReportIdentifier(id));
        var parsed = new ReportIdentifier(id);
        Assert.Equal(("Sales", "12", "Storage", "abc", "xyz"), (parsed.ViewName, parsed.ViewId, parsed.SourceType, parsed.SourceId, parsed.ShortUrl));
        Assert.True(parsed.IsDashboard);
        Assert.True(parsed.InMemory);

        Assert.False(ReportIdentifier.IsReportIdentifier("Sales!!12!!Storage"));
        Assert.Throws<ArgumentException>(() => new ReportIdentifier("Sales!!12!!Storage"));
    }
}
