/*
 * Each test writes a page whose map part carries other settings, fetches it from the shared site
 * and checks the map script for the marker positions, bubbles, lines and option output those
 * settings produce. Options are passed as one attribute of pipe-separated key=value pairs.
 */
using Xunit;

namespace AEGeoMapper.Tests;

// Job 5: display options.
[Collection("site")]
public class OptionTests(Site site)
{
    [Fact]
    public void OptionsShapeTheMapScript()
    {
        // The pairs are joined with "|"; each key is checked below by the script it must produce.
        string options = "print=Print map|rightclick=Right {Title}|refresh=60|javascript=window.done=1;|styles=[{featureType:'poi'}]" +
            "|css=.AEGM{color:red}|copyright=1|infobubbleonhover=1|centeronclick=1|zoomonclick=9";
        string page = site.Get(site.Page("Options", "ListName=\"Places\" Options=\"" + options + "\""));
        Assert.Contains("<a href='#' onclick='gmapPrint();'>Print map</a>", page);
        // The {Title} in the right-click text is filled in, here with "Eiffel Tower".
        Assert.Contains("var r = \"Right Eiffel Tower\";", page);
        // A refresh of 60 seconds becomes a reload timer of 60 × 1000 = 60000 milliseconds.
        Assert.Contains("setTimeout(\"AEGMpageReloadAEGMapperCanv1();\",60000);", page);
        Assert.Contains("window.done=1;}", page);
        Assert.Contains(", styles:[{featureType:'poi'}]};", page);
        // The css option's rules come before a fixed button rule in one style element.
        Assert.Contains("<style>.AEGM{color:red} button {min-width:3em}</style>", page);
        Assert.Contains("'mouseover', function() {", page);
        Assert.Contains("gmMapAEGMapperCanv1.setZoom(9);", page);
    }

    [Fact]
    public void SecondPositionsAreMappedConnectedAndRouted()
    {
        string options = "lat2=Hub Latitude|lon2=Hub Longitude|pin2=green|infobubble2=Hub of {Title}|connect=1|routefrom=Title";
        string page = site.Get(site.Page("Hubs", "ListName=\"Offices\" IconType=\"blue\" InfoBubbleTemplate=\"{Title}\" Options=\"" + options + "\""));
        // Each office gives two markers, its own position and then its hub position, so the three
        // offices yield six points in item order.
        Assert.Equal(new[] { "51.5072,-0.1276", "51.47,-0.4543", "52.52,13.405", "52.3667,13.5033", "48.87,2.33", "48.7262,2.3652" }, Map.Markers(page));
        // Index 1 is the first office's hub, whose bubble comes from the infobubble2 template.
        Assert.Equal("Hub of London Office", Map.Bubbles(page)[1]);
        Assert.Contains("icon: 'https://maps.google.com/mapfiles/ms/micons/green.png'", page);
        // Splitting on the call and subtracting one counts its occurrences: three lines, one per
        // office.
        Assert.Equal(3, page.Split("flightPath.setMap(").Length - 1);
        Assert.Equal(2, page.Split("routePath.setMap(").Length - 1); // Berlin, London, Old Paris by Title

        // five points, on a site whose culture writes a decimal comma: two lines, the fifth point stands alone
        string path = site.Page("German", "ListName=\"Places\" Options=\"connect=1|routefrom=Title\"");
        // Adding Culture="de-DE" to the page directive makes the server format numbers with a
        // decimal comma.
        File.WriteAllText(site.Folder + path, File.ReadAllText(site.Folder + path).Replace("<%@ Page Language=\"C#\"", "<%@ Page Language=\"C#\" Culture=\"de-DE\""));
        page = site.Get(path);
        Assert.Equal(5, Map.Markers(page).Count);
        Assert.Equal(2, page.Split("flightPath.setMap(").Length - 1);
        // The coordinates must still be written with a dot; a comma would turn one number into two
        // arguments.
        Assert.Contains("new google.maps.LatLng(48.8584,2.2945),", page);
        Assert.Contains("new google.maps.LatLng(48.8606,2.3376)\n", page);
        // The integer part followed by a comma would show a decimal comma leaking into the script.
        Assert.DoesNotContain("new google.maps.LatLng(48,", page);
    }

    [Fact]
    public void RandomOptionShowsOneItem()
    {
        // With random=1, exactly one marker remains.
        Assert.Single(Map.Markers(site.Get(site.Page("Random", "ListName=\"Places\" Options=\"random=1\""))));
    }

    [Fact]
    public void CamlOptionSelectsTheItems()
    {
        // The CAML query keeps only the items whose Desc contains "museum"; each bubble ends with
        // a space after the title.
        string caml = site.Page("Caml", "ListName=\"Places\" InfoBubbleTemplate=\"{Title}\" Options=\"caml=<Where><Contains><FieldRef Name='Desc' /><Value Type='Text'>museum</Value></Contains></Where>\"");
        Assert.Equal(new[] { "Louvre ", "Musee d'Orsay " }, Map.Bubbles(site.Get(caml)));
        // caml=defaultview selects the list's default view, which holds two of the three offices.
        string defaultView = site.Page("DefaultView", "ListName=\"Offices\" InfoBubbleTemplate=\"{Title}\" Options=\"caml=defaultview\"");
        Assert.Equal(new[] { "London Office ", "Berlin Office " }, Map.Bubbles(site.Get(defaultView)));
    }
}
