/*
 * Edit mode, asked for with edit=1, shows the editor part with the version and a fresh 30-day
 * evaluation; browse mode leaves the version out.
 */
using Xunit;

namespace AEGeoMapper.Tests;

// Job 7: the editor part in the tool pane.
[Collection("site")]
public class EditorTests(Site site)
{
    [Fact]
    public void EditModeShowsTheEditorPartWithTheLicenceInfo()
    {
        string page = site.Get("/?edit=1");
        Assert.Contains("<span style='color:gray'>Version 1.2.72</span>", page);
        Assert.Contains("<font color=green>30 day Evaluation period: 30 days left</font>", page);
        Assert.DoesNotContain("Version 1.2.72", site.Get("/"));
    }
}
