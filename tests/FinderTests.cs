using FinderChannel;
using UIAutomationClient;

namespace Oblera.Tests;

public class FinderTests
{
    [Fact]
    public void NameMappingsTranslateInteropIdsBothWays()
    {
        // These are the UI Automation interop ids, looked up in both directions.
        Assert.Equal(30005, NameMappings.PropertyNameToId["UIA_NamePropertyId"]);
        Assert.Equal("UIA_AutomationIdPropertyId", NameMappings.PropertyIdToName[30011]);
        Assert.Equal(30020, NameMappings.PropertyNameToId["UIA_NativeWindowHandlePropertyId"]);
        Assert.Equal(50000, NameMappings.ControlTypeToId["UIA_ButtonControlTypeId"]);
        Assert.Equal("UIA_EditControlTypeId", NameMappings.IdToControlType[50004]);
    }

    [Fact]
    public void MatchesRegexTreatsNoPatternAsMatchAllAndMatchesAnywhere()
    {
        // A null pattern matches everything.
        Assert.True(AutomationFinder.MatchesRegex("anything", null));
        // The match is not anchored, so a pattern can hit anywhere in the text.
        Assert.True(AutomationFinder.MatchesRegex("WindowsForms10.Edit.app", "Edit"));
        Assert.False(AutomationFinder.MatchesRegex("WindowsForms10.Edit.app", "^Edit"));
    }

    [Fact]
    public void UrlAndTextOfAHandleWithoutElementAreEmpty()
    {
        var finder = new AutomationFinder();
        // A handle without an element gives empty strings rather than throwing. GetUrlByHandle
        // reports the same case as Err.
        Assert.Equal("", finder.GetUrl(IntPtr.Zero));
        Assert.Equal("", finder.GetText(IntPtr.Zero));
        Assert.True(AutomationFinder.GetUrlByHandle(IntPtr.Zero).isErr());
    }

    [Fact]
    public void RectangleTupleHasWidthAndHeight()
    {
        // ToTuple gives left, top, width and height: 110 - 10 = 100 and 70 - 20 = 50.
        Assert.Equal((10, 20, 100, 50), new tagRECT { left = 10, top = 20, right = 110, bottom = 70 }.ToTuple());
    }
}
