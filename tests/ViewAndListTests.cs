/*
 * Tests that views and several lists limit or switch what the map shows. The list and view
 * drop-downs are checked by fetching a page and posting its form back with the drop-down named as
 * the event target and a new value.
 */
using Xunit;

namespace AEGeoMapper.Tests;

// Job 3: views and lists.
[Collection("site")]
public class ViewAndListTests(Site site)
{
    [Fact]
    public void ViewLimitsTheMarkersToItsItems()
    {
        // The example page, given view=Museums in its query string, shows only that view's two
        // positions.
        Assert.Equal(new[] { "48.8606,2.3376", "48.86,2.3266" }, Map.Markers(site.Get("/?view=Museums")));
        // "/id=Column" matches the view's items to the list's items by that column
        string byTitle = site.Page("ViewByTitle", "ListName=\"Places/id=Title\" ViewName=\"Parks\" InfoBubbleTemplate=\"{Title}\"");
        Assert.Equal(new[] { "Jardin du Luxembourg " }, Map.Bubbles(site.Get(byTitle)));
    }

    [Fact]
    public void ViewDropDownSwitchesTheView()
    {
        // Views before the pipe are offered in a drop-down; the text after it labels the
        // drop-down.
        string path = site.Page("ViewCombo", "ListName=\"Places\" ViewName=\"Museums,Parks|Kind\" InfoBubbleTemplate=\"{Title}\"");
        string page = site.Get(path);
        Assert.Contains("<span>Kind:&nbsp;</span><select name=\"Map$AEGmdVC\"", page);
        // The first view listed is the one shown at first.
        Assert.Equal(new[] { "Louvre ", "Musee d'Orsay " }, Map.Bubbles(page));
        string parks = site.PostBack(path, page, ("__EVENTTARGET", "Map$AEGmdVC"), ("Map$AEGmdVC", "Parks"));
        Assert.Equal(new[] { "Jardin du Luxembourg " }, Map.Bubbles(parks));
    }

    [Fact]
    public void WithoutListComboEveryListIsOverlaidOnce()
    {
        string page = site.Get(site.Page("Overlay", "ListName=\"Offices,Places\" InfoBubbleTemplate=\"{Title}\""));
        // Offices come before Places, and Louvre and Louvre Pyramid share one bubble joined by
        // <hr>.
        Assert.Equal(new[] { "London Office ", "Berlin Office ", "Old Paris Office ", "Eiffel Tower ", "Louvre <hr>Louvre Pyramid ",
            "Musee d'Orsay ", "Jardin du Luxembourg ", "Notre-Dame " }, Map.Bubbles(page));
    }

    [Fact]
    public void ListDropDownMapsTheChosenListAndView()
    {
        string path = site.Page("ListCombo", "ListName=\"Offices,Places:Museums\" ShowListCombo=\"true\" InfoBubbleTemplate=\"{Title}\"");
        string page = site.Get(path);
        // A "List:View" entry names a list together with a view; the first entry is selected at
        // first.
        Assert.Equal(new[] { "*Offices", "Places:Museums" }, Map.Options(page));
        // The three markers are those of the Offices list.
        Assert.Equal(3, Map.Markers(page).Count);
        string museums = site.PostBack(path, page, ("__EVENTTARGET", "Map$AEGmdLC"), ("Map$AEGmdLC", "Places:Museums"));
        Assert.Equal(new[] { "Louvre ", "Musee d'Orsay " }, Map.Bubbles(museums));
    }
}
