/*
 * Renders pages over the Places list and checks the markers, bubbles and generated Google Maps
 * script. The tests cover items that share a position, centering and zoom, icons, info box and
 * details links, KML layers, the scripts served through WebResource.axd, and the error texts for a
 * missing list, site or setting.
 */
using Xunit;

namespace AEGeoMapper.Tests;

// Job 1: the map of a list.
[Collection("site")]
public class MapTests(Site site)
{
    [Fact]
    public void ExamplePageMapsEachItemWithCoordinatesWithItsBubbleTooltipAndLabel()
    {
        string page = site.Get("/");
        // six items have coordinates; Louvre and Louvre Pyramid stand at one position and share one marker
        Assert.Equal(new[] { "48.8584,2.2945", "48.8606,2.3376", "48.86,2.3266", "48.8462,2.3372", "48.853,2.3499" }, Map.Markers(page));
        // The second marker's bubble joins the bubbles of both Louvre items with <hr>, and the
        // tooltip lists both titles.
        Assert.Equal("Louvre Art museum in the former royal palace. 08/10/1793 <hr>Louvre Pyramid Glass pyramid in the Louvre courtyard. 03/30/1989 ", Map.Bubbles(page)[1]);
        Assert.Contains("var t = \"Louvre Louvre Pyramid \";", page);
        Assert.Contains("new MarkerWithLabel(markerOptions)", page);
        Assert.Contains("labelContent: 'Museum'", page);
        Assert.Contains("fitBounds (bounds)", page);
        Assert.Contains("push(FullScreenControl(gmMapAEGMapperCanv1))", page);
        // The Google key is URL-encoded into the API script address, with the space becoming +.
        Assert.Contains("&key=my+key' type='text/javascript'>", site.Get("/?googlekey=my%20key"));
    }

    [Fact]
    public void WebResourceServesBothScripts()
    {
        string page = site.Get("/");
        var scripts = System.Text.RegularExpressions.Regex.Matches(page, "src=\"(/WebResource\\.axd[^\"]+)\"")
            .Select(m => site.Get(System.Net.WebUtility.HtmlDecode(m.Groups[1].Value))).ToList();
        Assert.Contains(scripts, s => s.Contains("function MarkerWithLabel("));
        Assert.Contains(scripts, s => s.Contains("function FullScreenControl(map)"));
    }

    [Fact]
    public void MissingListSiteOrSettingIsReported()
    {
        Assert.Contains("NoSuchList: Sharepoint List not found!", site.Get("/?list=NoSuchList"));
        Assert.Contains("Site not found:NoSuchSite", site.Get("/?site=NoSuchSite"));
        Assert.Contains("R&amp;D: Sharepoint List not found!", site.Get("/?list=R%26D"));
        // Names in the messages are HTML-encoded, and a missing site shows OpenWeb's exception
        // message in parentheses.
        Assert.Contains("Site not found:R&amp;D (There is no Web named &quot;/R&amp;D&quot;.)", site.Get("/?site=R%26D"));
        Assert.Contains("Please configure the web part.", site.Get(site.Page("Unconfigured", "")));
        // Site and list from the URL switch the part to the Depots list of the /emea web.
        Assert.Equal(new[] { "45.764,4.8357" }, Map.Markers(site.Get("/?site=emea&list=Depots&filter=Title")));
    }

    [Fact]
    public void MapCenterAndZoomOverrideAutoCenter()
    {
        string path = site.Page("Centered", "ListName=\"Places\" MapCenter=\"45.5;3.25\" Zoom=\"12\"");
        string page = site.Get(path);
        Assert.Contains("var latlng = new google.maps.LatLng(45.5,3.25);", page);
        Assert.Contains("zoom: 12,", page);
        // A configured center and zoom replace fitting the bounds, and a zoom parameter in the URL
        // overrides the configured zoom.
        Assert.DoesNotContain("fitBounds", page);
        Assert.Contains("zoom: 5,", site.Get(path + "?zoom=5"));
    }

    [Fact]
    public void IconsComeFromTheIconColumnAndDirectory()
    {
        string page = site.Get(site.Page("Icons", "ListName=\"Places\" IconColumn=\"Category\" IconDirectory=\"/icons\""));
        // Each icon is the directory, then the item's Category value, then .png.
        Assert.Contains("icon: '/icons/Monument.png'", page);
        Assert.Contains("icon: '/icons/Museum.png'", page);
        page = site.Get(site.Page("BlueIcons", "ListName=\"Places\" IconType=\"blue\""));
        Assert.Contains("icon: 'https://maps.google.com/mapfiles/ms/micons/blue.png'", page);
    }

    [Fact]
    public void InfoBoxAndDetailsLinksUseTheItemsFields()
    {
        string page = site.Get(site.Page("InfoBox", "ListName=\"Places\" InfoBubbleTemplate=\"{Title}\" InfoBoxColumn=\"{Title}: {Attachments}\" ShowDetailsView=\"true\""));
        // {Attachments} becomes a link under the item's attachment URL; the info entry at index 1
        // is Louvre, item 2.
        Assert.Contains("TexAEGMapperCanv1[1] = 'Louvre: <a href=\"http://127.0.0.1:", page);
        Assert.Contains("/Lists/Places/Attachments/2/louvre.pdf\" target=_blank>open Document..</a>';", page);
        Assert.Contains("<a href='JavaScript:showInfoAEGMapperCanv1(0);'>Eiffel Tower </a>", page);
        page = site.Get(site.Page("Details", "ListName=\"Places\" InfoBubbleTemplate=\"{Title}\" InfoBoxHeight=\"0\" ShowDetailsView=\"true\""));
        // With InfoBoxHeight 0, the details link follows the bubble text and points at the list's
        // DispForm.aspx with the item ID and the current page as Source.
        Assert.Matches("Eiffel Tower  <a href='http://127.0.0.1:\\d+/Lists/Places/DispForm.aspx\\?ID=1&Source=/Details.aspx'>\\(Details..\\)</a>", page);
    }

    [Fact]
    public void KmlOverlayIsAddedToTheMap()
    {
        string page = site.Get(site.Page("Kml", "ListName=\"Places\" KMLoverlay=\"https://maps.example/a.kml;b.kml\""));
        Assert.Contains("new google.maps.KmlLayer('https://maps.example/a.kml');", page);
        // A relative KML name is made absolute against the site URL.
        Assert.Contains("new google.maps.KmlLayer('" + site.Url("/b.kml") + "');", page);
    }
}
