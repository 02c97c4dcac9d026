/*
 * Posts search input back to pages and checks which items remain on the map. The text box and the
 * category drop-down each narrow the items and apply together when both are set. Filters may also
 * be hidden, fed from the URL or a connection, preset, or submitted by a button, and an address
 * filter centers the map.
 */
using Xunit;

namespace AEGeoMapper.Tests;

// Job 2: search filters, their CAML and its joining with the default view's Where.
[Collection("site")]
public class FilterTests(Site site)
{
    [Fact]
    public void TextBoxAndDropDownLimitTheMarkersAfterPostBack()
    {
        string page = site.Get("/");
        // The drop-down offers the distinct Category values after a blank choice that leaves the
        // category unfiltered.
        Assert.Equal(new[] { "", "Monument", "Museum", "Park" }, Map.Options(page));
        string box = Map.TextBoxName(page);

        string byText = site.PostBack("/Default.aspx", page, (box, "louvre"), ("Map$AEGMcombo1", ""));
        // "louvre" matches Louvre and Louvre Pyramid, which share one marker, so a single position
        // remains, and the box keeps the typed text.
        Assert.Equal(new[] { "48.8606,2.3376" }, Map.Markers(byText));
        Assert.Contains("value=\"louvre\"", byText);

        string byCombo = site.PostBack("/Default.aspx", page, (box, ""), ("Map$AEGMcombo1", "Museum"));
        Assert.Equal(new[] { "Louvre Art museum in the former royal palace. 08/10/1793 ", "Musee d'Orsay Museum in a former railway station. 12/01/1986 " }, Map.Bubbles(byCombo));
        // After the postback Museum is the selected option.
        Assert.Equal(new[] { "", "Monument", "*Museum", "Park" }, Map.Options(byCombo));

        string both = site.PostBack("/Default.aspx", page, (box, "louvre"), ("Map$AEGMcombo1", "Museum"));
        // Both conditions must hold: Louvre Pyramid matches the text but is not in the Museum
        // category.
        Assert.Equal(new[] { "Louvre Art museum in the former royal palace. 08/10/1793 " }, Map.Bubbles(both));
    }

    [Fact]
    public void FilterIsJoinedWithTheDefaultViewsWhere()
    {
        string path = site.Page("OfficeSearch", "ListName=\"Offices\" InfoBubbleTemplate=\"{Title}\" SearchFilter=\"Title\"");
        string page = site.Get(path);
        Assert.Equal(3, Map.Markers(page).Count); // without a filter the part maps all items
        // The filter's Where is joined with the Offices default view's Where, so the view's own
        // rule takes effect together with the search.
        string found = site.PostBack(path, page, (Map.TextBoxName(page), "office"));
        Assert.Equal(new[] { "London Office ", "Berlin Office " }, Map.Bubbles(found)); // "Old Paris Office" is Closed
    }

    [Fact]
    public void HiddenAndUrlFedFiltersApplyWithoutInput()
    {
        string page = site.Get(site.Page("Parks", "ListName=\"Places\" InfoBubbleTemplate=\"{Title}\" SearchFilter=\"$Category=Park\""));
        // A $ filter renders no input and applies its fixed value on the first request.
        Assert.Equal(new[] { "Jardin du Luxembourg " }, Map.Bubbles(page));
        Assert.DoesNotContain("type=\"text\"", page);
        page = site.Get(site.Page("ByUrl", "ListName=\"Places\" InfoBubbleTemplate=\"{Title}\" SearchFilter=\"$Category={kind}\"") + "?kind=Museum");
        // {kind} takes the value of the kind query parameter.
        Assert.Equal(new[] { "Louvre ", "Musee d'Orsay " }, Map.Bubbles(page));
    }

    [Fact]
    public void ConnectedMultiFilterSelectsAnyOfItsValues()
    {
        string path = site.Page("Multi", "ListName=\"Places\" InfoBubbleTemplate=\"{Title}\" SearchFilter=\"$Category={multifilter}\"");
        // The connected value Museum;Park matches an item of either category.
        Assert.Equal(new[] { "Jardin du Luxembourg ", "Louvre ", "Musee d'Orsay " }, Map.Bubbles(site.Get(path + "?field=Museum;Park")));
    }

    [Fact]
    public void PresetDropDownLimitsTheFirstPage()
    {
        string page = site.Get(site.Page("Preset", "ListName=\"Places\" InfoBubbleTemplate=\"{Title}\" SearchFilter=\"@Category=Park\""));
        Assert.Equal(new[] { "Jardin du Luxembourg " }, Map.Bubbles(page));
        // An @ filter presets the drop-down, so Park is selected and applied before any postback.
        Assert.Equal(new[] { "", "Monument", "Museum", "*Park" }, Map.Options(page));
    }

    [Fact]
    public void FilterButtonSubmitsInsteadOfEachBox()
    {
        string page = site.Get(site.Page("Button", "ListName=\"Places\" SearchFilter=\"Title\" Options=\"filterbutton=Search\""));
        Assert.Contains("name=\"Map$AEGMFilterButton\" value=\" Search \"", page);
        // With a filter button, typing in a box no longer posts back by itself.
        Assert.DoesNotContain("__doPostBack(\\&#39;Map$ctl01", page);
    }

    [Fact]
    public void SearchFilterFromTheUrlBuildsItsTextBox()
    {
        string path = site.Page("NoFilter", "ListName=\"Places\" InfoBubbleTemplate=\"{Title}\"") + "?filter=Title";
        string page = site.Get(path);
        Assert.Contains("<span>Title:&nbsp;</span><input type=\"text\"", page);
        Assert.Equal(new[] { "Eiffel Tower " }, Map.Bubbles(site.PostBack(path, page, (Map.TextBoxName(page), "eiffel"))));
    }

    [Fact]
    public void CenterFilterGeocodesTheTypedAddress()
    {
        string path = site.Page("Geocode", "ListName=\"Places\" SearchFilter=\"$Address\"");
        string page = site.Get(path);
        string found = site.PostBack(path, page, (Map.TextBoxName(page), "Quai d'Orsay, Paris"));
        Assert.Equal(5, Map.Markers(found).Count);
        Assert.Contains("codeAddressAEGMapperCanv1('Quai d\\u0027Orsay, Paris');", found);
    }
}
