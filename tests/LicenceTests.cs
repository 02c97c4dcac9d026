/*
 * Reads and rewrites the personalization store to check the evaluation clock, and checks the
 * messages shown for refused keys. A part's entry has Page set to "~" plus the path that site.Page
 * returns, the value WebPartManager writes from AppRelativeVirtualPath.
 */
using System.Globalization;
using System.Xml.Linq;
using Xunit;

namespace AEGeoMapper.Tests;

// Job 6: the 30-day evaluation counted from the first render, and the checks of a licence key (none valid).
[Collection("site")]
public class LicenceTests(Site site)
{
    string StoredInstallDate(string page) =>
        XElement.Load(site.StorePath).Elements("Part").Single(p => (string)p.Attribute("Page") == "~" + page)
            .Elements("Property").Single(p => (string)p.Attribute("Name") == "InstallDate").Value;

    [Fact]
    public void EvaluationCountsFromTheFirstRender()
    {
        string path = site.Page("Trial", "ListName=\"Places\"");
        Assert.Contains("30 day Evaluation period: 30 days left", site.Get(path + "?edit=1"));
        string first = StoredInstallDate(path);
        // Waiting over a second lets a rewritten date differ, since the stored time, in the format
        // the next test writes, resolves to seconds.
        Thread.Sleep(1100);
        Assert.Equal(5, Map.Markers(site.Get(path)).Count);
        Assert.Equal(first, StoredInstallDate(path));
    }

    [Fact]
    public void ExpiredEvaluationShowsNoMap()
    {
        string path = site.Page("Expired", "ListName=\"Places\"");
        site.Get(path);
        string date = DateTime.Now.AddDays(-31).ToString("MM/dd/yyyy HH:mm:ss", CultureInfo.InvariantCulture);
        XDocument store = XDocument.Load(site.StorePath);
        // Backdates the part's stored install date by 31 days, one day past the evaluation period.
        store.Descendants("Part").Single(p => (string)p.Attribute("Page") == "~" + path).Element("Property").Value = date;
        store.Save(site.StorePath);
        string page = site.Get(path);
        Assert.Contains("30 day Evaluation period has expired!", page);
        Assert.Contains("Evaluation Version", page);
        Assert.DoesNotContain("google.maps.Map(", page);
    }

    [Theory]
    [InlineData("AEGM-2-x", "License Key Error")]
    [InlineData("AEWB-1-1-30000-1-0", "Invalid License Key")]
    [InlineData("AEGM-2-1-20000-1-0", "No valid SP 2019 License Key")]
    public void WrongKeysAreRefused(string key, string message)
    {
        // The page name takes the message's length, 17, 19 or 28, so each case gets its own page
        // and its own store entry.
        string page = site.Get(site.Page("Key" + message.Length, "ListName=\"Places\" LicenseKey=\"" + key + "\""));
        Assert.Contains("<br>" + message + "<br><b>", page);
        Assert.DoesNotContain("google.maps.Map(", page);
    }

    [Fact]
    public void TileShowsTheMapWithTheEvaluationBanner()
    {
        string page = site.Get("/?wp=1");
        Assert.Equal(5, Map.Markers(page).Count);
        // wp=1 renders the tile, which still maps all five markers under the banner.
        Assert.Contains("<font color=#c00>Evaluation Version</font>", page);
    }
}
