/*
 * Passes provider values as query parameters and checks the markers, bubbles and script of the
 * returned HTML. A field value selects item IDs, names a KML address or, when empty, can hide the
 * items; row values map one point of their own.
 */
using Xunit;

namespace AEGeoMapper.Tests;

// Job 4: connections from a field provider and a row provider (the example page connects them from the request).
[Collection("site")]
public class ConnectionTests(Site site)
{
    [Fact]
    public void ConnectedIdsMapOnlyThoseItems()
    {
        // ID=1,3 keeps Eiffel Tower and Louvre Pyramid; Louvre, item 2, drops out, so the second
        // bubble starts with the Pyramid.
        Assert.Equal(new[] { "48.8584,2.2945", "48.8606,2.3376" }, Map.Markers(site.Get("/?field=ID=1,3")));
        Assert.StartsWith("Louvre Pyramid", Map.Bubbles(site.Get("/?field=ID=1,3"))[1]);
    }

    [Fact]
    public void ConnectedAddressIsAKmlOverlayAndAnEmptyValueCanSuppressTheItems()
    {
        Assert.Contains("new google.maps.KmlLayer('https://maps.example/route.kml');", site.Get("/?field=https://maps.example/route.kml"));
        string path = site.Page("Suppress", "ListName=\"Places\" Options=\"suppressempty=1\"");
        Assert.Equal(5, Map.Markers(site.Get(path)).Count);
        // With suppressempty=1 a missing field value still maps every item, but an empty one hides
        // them all.
        Assert.Empty(Map.Markers(site.Get(path + "?field=")));
    }

    [Fact]
    public void ProvidedRowMapsThatPoint()
    {
        string page = site.Get("/?list=&Title=Home&Latitude=45.5&Longitude=3.25&ZoomLevel=12");
        Assert.Equal(new[] { "45.5,3.25" }, Map.Markers(page));
        Assert.Contains("zoom: 12,", page);
        Assert.StartsWith("Home,", Map.Bubbles(page)[0]);
        Assert.Contains("infowindowAEGMapperCanv1.open(gmMapAEGMapperCanv1, markerAEGMapperCanv1);\n", page);
        // An empty latitude gives no point, and the empty list parameter adds no items.
        Assert.Empty(Map.Markers(site.Get("/?list=&Title=Nowhere&Latitude=&Longitude=3.42")));
        // Without a list parameter the provided point comes first, ahead of the list's five
        // markers.
        page = site.Get("/?Title=Vichy&Latitude=46.12&Longitude=3.42");
        Assert.Equal(new[] { "46.12,3.42", "48.8584,2.2945", "48.8606,2.3376", "48.86,2.3266", "48.8462,2.3372", "48.853,2.3499" }, Map.Markers(page));
        Assert.DoesNotContain("Map Error", page);
    }
}
