/*
 * Checks tab selection and the nested sticky strip. Tapping a header and calling GoToTab both
 * select a tab, only the selected tab's content is attached to the window, and a ContentFactory
 * runs only the first time its tab is shown. A nested tab control's strip moves into the outer
 * control while the external scroll has passed its top, and moves back afterwards.
 */
using Microsoft.Maui.ApplicationModel;
using Ralmefen.Configuration.Editor.Controls.Primitives;
using Ralmefen.Configuration.Editor.Controls.Primitives.Models;

namespace Ralmefen.Configuration.Editor.Controls.Tests;

public class TabControlTests
{
    /// <summary>
    /// Lists the visual tree depth first, with each child placed before its own descendants.
    /// </summary>
    static IEnumerable<Element> Descendants(Element e) =>
        e.GetVisualChildren().OfType<Element>().SelectMany(c => Descendants(c).Prepend(c));

    static Label Header(TabControl tabs, string title) => Descendants(tabs).OfType<Label>().First(l => l.Text == title);

    /// <summary>
    /// Walks the Parent chain, so this checks the element tree rather than the visual one.
    /// </summary>
    static bool IsWithin(Element e, Element ancestor)
    {
        for (var p = e.Parent; p is not null; p = p.Parent)
            if (p == ancestor) return true;
        return false;
    }

    [Fact]
    public void HeaderTapAndGoToTabSelectAndTheFactoryRunsOnce()
    {
        using var host = new HostWindow();
        var general = new Label { Text = "General settings" };
        var network = new Label { Text = "Network settings" };
        var advanced = new Label { Text = "Advanced settings" };
        var built = 0;
        // The third tab has no content until its factory is called.
        var tabs = new TabControl
        {
            Tabs =
            [
                new TabItem { Title = "General", Content = general },
                new TabItem { Title = "Network", Content = network },
                new TabItem { Title = "Advanced", ContentFactory = () => { built++; return advanced; } },
            ],
        };
        var selected = new List<int>();
        tabs.TabSelected += (_, i) => selected.Add(i);
        host.Open(tabs);
        // Only the selected tab's content is in the window, which shows as a non-null Window.
        Assert.NotNull(general.Window);
        Assert.Equal(FontAttributes.Bold, Header(tabs, "General").FontAttributes);
        Assert.Equal(0, built);

        // The first tap on Advanced builds its content, and General is detached.
        Person.Tap(Header(tabs, "Advanced"));
        Assert.Equal(1, built);
        Assert.NotNull(advanced.Window);
        Assert.Null(general.Window);
        Assert.Equal(FontAttributes.Bold, Header(tabs, "Advanced").FontAttributes);
        Assert.Equal(FontAttributes.None, Header(tabs, "General").FontAttributes);

        tabs.GoToTab(1);
        Assert.NotNull(network.Window);
        // Tapping the already-selected tab raises nothing, and GoToTab(3) is past the last of the
        // three tabs, so selected records only 2, 1, 2.
        Person.Tap(Header(tabs, "Advanced"));
        Person.Tap(Header(tabs, "Advanced"));
        tabs.GoToTab(3);
        // The factory's result is kept, so returning to Advanced does not build it again.
        Assert.Equal(1, built);
        Assert.NotNull(advanced.Window);
        Assert.Equal([2, 1, 2], selected);

        // After switching to the dark theme and pumping, header text is white.
        host.App.UserAppTheme = AppTheme.Dark;
        Person.Pump();
        Assert.Equal(Colors.White, Header(tabs, "Advanced").TextColor);
    }

    [Fact]
    public void NestedStripFloatsInTheOuterStickyAreaWhileScrolledPast()
    {
        using var host = new HostWindow();
        var inner = new TabControl
        {
            NestedMode = true,
            Tabs = [new TabItem { Title = "Ports", Content = new BoxView { HeightRequest = 400 } }, new TabItem { Title = "Hosts", Content = new Label { Text = "h" } }],
        };
        // 600 of space sits above the nested control and 1500 below it, so the scroll can pass its
        // top and then its bottom.
        var page = new VerticalStackLayout { new BoxView { HeightRequest = 600 }, inner, new BoxView { HeightRequest = 1500 } };
        var outer = new TabControl
        {
            Tabs = [new TabItem { Title = "Server", Content = page }, new TabItem { Title = "Client", Content = new Label { Text = "c" } }],
        };
        var scroll = new ScrollView { Content = outer };
        // The outer control watches this scroll to know when nested strips pass out of view.
        outer.AttachExternalScroll(scroll);
        host.Open(scroll);
        var strip = inner.TabStrip!;

        // At 300 the nested strip has not reached the top, so it stays inside inner.
        Person.Scroll(scroll, 300);
        Assert.False(inner.IsStripDetached);
        Assert.True(IsWithin(strip, inner));

        Person.Scroll(scroll, 700);
        Assert.True(inner.IsStripDetached);
        Assert.True(IsWithin(strip, outer));
        Assert.False(IsWithin(strip, inner));
        Assert.Equal(strip.Height, inner.StripPositionView!.HeightRequest);

        // Well past the nested control's bottom, the strip leaves the outer sticky area. Scrolling
        // back to 700 floats it again.
        Person.Scroll(scroll, 2400);
        Assert.False(IsWithin(strip, outer));
        Person.Scroll(scroll, 700);
        Assert.True(IsWithin(strip, outer) && !IsWithin(strip, inner));

        // Back at the top, the strip is attached to inner again.
        Person.Scroll(scroll, 0);
        Assert.False(inner.IsStripDetached);
        Assert.True(IsWithin(strip, inner));
    }
}
