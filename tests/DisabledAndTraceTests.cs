/*
 * Checks that a disabled part leaves its container empty and that tracing adds the diagnostic
 * list, each switched on by a query parameter or by the part's own settings.
 */
using Xunit;

namespace AEGeoMapper.Tests;

// Job 8: a disabled part renders nothing; trace appends the diagnostic list.
[Collection("site")]
public class DisabledAndTraceTests(Site site)
{
    [Fact]
    public void DisabledPartRendersNothing()
    {
        Assert.Matches("<div id=\"Map\">\\s*</div>", site.Get("/?AEdisabled=1"));
        Assert.Matches("<div id=\"Map\">\\s*</div>", site.Get(site.Page("Disabled", "Title=\"Places/disabled\" ListName=\"Places\"")));
    }

    [Fact]
    public void TraceAppendsTheDiagnostics()
    {
        string trace = "<ul style='font:8pt Consolas;color:black;background-color:#ffffcc;padding-left:1.5em;clear:both'><li><b>OnInit</b>";
        Assert.Contains(trace, site.Get("/?aetrace=1"));
        // The version line shows SPFarm's fixed build, 16.0.10337, and the user agent is echoed
        // HTML-encoded, R&D as R&amp;D.
        Assert.Contains("<li>SP Version=16|Build=10337", site.Get("/?aetrace=1"));
        Assert.Contains("<br>UA=R&amp;D<br>", site.Get("/?aetrace=1&useragent=R%26D"));
        Assert.Contains(trace, site.Get(site.Page("Trace", "ListName=\"Places\" Options=\"trace=1\"")));
        Assert.DoesNotContain(trace, site.Get("/"));
    }
}
