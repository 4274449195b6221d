/*
 * Tests a group box by opening it in a host window and reading its visual tree directly: its
 * header row, its child stack, its header accessory and the border colour it takes while hovered.
 * The helpers below assume a fixed shape: the group's content is a Border, the Border holds a
 * layout, and that layout's first child is the header Grid whose first child is the title Label.
 */
using Ralmefen.Configuration.Editor.Controls.Primitives;

namespace Ralmefen.Configuration.Editor.Controls.Tests;

public class GroupBoxControlTests
{
    static Border Frame(GroupBoxControl group) => (Border)group.Content!;
    /// <summary>
    /// Casts rather than searching by name, so any change to the group's template order breaks
    /// every assertion that uses HeaderRow.
    /// </summary>
    static Grid HeaderRow(GroupBoxControl group) => (Grid)((Layout)Frame(group).Content!)[0];
    static Color? Stroke(GroupBoxControl group) => ((SolidColorBrush)Frame(group).Stroke!).Color;

    [Fact]
    public void GroupShowsTitleChildrenAndAccessoryAndHoverStrokesItsBorder()
    {
        using var host = new HostWindow();
        var network = new GroupBoxControl { LabelText = "Network", HeadingLevel = 2 };
        var other = new GroupBoxControl { LabelText = "Other" };
        var port = new FieldEntryControl { LabelText = "Port" };
        network.AddChild(port);
        network.AddChild(new CheckboxFieldControl { LabelText = "IPv6" });
        Button reset = new() { Text = "Reset" }, help = new() { Text = "?" };
        network.SetHeaderAccessory(reset);
        // A second accessory replaces the first rather than sitting beside it, so the header row
        // ends up as title plus help only and reset is left with no parent.
        network.SetHeaderAccessory(help);
        var calls = new List<bool>();
        network.StickyHeaderSpotlightCallback = calls.Add;
        host.Open(network, other);

        var title = (Label)HeaderRow(network)[0];
        // HeadingLevel 2 gives a 19-point title, while a group with no level set falls back to 13,
        // as the table in the next test shows.
        Assert.Equal(("Network", 19d, 13d), (title.Text, title.FontSize, ((Label)HeaderRow(other)[0]).FontSize));
        Assert.Equal(new IView[] { port, network.ContentStack[1] }, network.ContentStack.ToArray());
        Assert.IsType<CheckboxFieldControl>(network.ContentStack[1]);
        Assert.Equal(new IView[] { title, help }, HeaderRow(network).ToArray());
        Assert.Null(reset.Parent);

        Person.PointTo(network);
        // Pointing at the group strokes only its own border in the highlight colour. The sibling
        // keeps the grey stroke.
        Assert.Equal((Color.FromArgb("#512BD4"), Color.FromArgb("#999999")), (Stroke(network), Stroke(other)));
        Person.PointTo(port.FindByName<Entry>("TheEntry"));
        // Hovering a descendant entry still counts as hovering the group, so the highlight stays.
        Assert.Equal(Color.FromArgb("#512BD4"), Stroke(network));
        Person.PointTo(null);
        Assert.Equal(Color.FromArgb("#999999"), Stroke(network));
        // Distinct folds repeated calls, so this only checks that the sticky-header callback was
        // told true first and false afterwards.
        Assert.Equal([true, false], calls.Distinct());
    }

    [Fact]
    public void HeadingSizesByLevelWithThirteenOutsideOneToFive()
    {
        // Traced: levels 1 to 5 map to 22, 19, 17, 15 and 14, and 0, 6 and -1 all fall back to 13.
        Assert.Equal(new double[] { 13, 22, 19, 17, 15, 14, 13, 13 }, new[] { 0, 1, 2, 3, 4, 5, 6, -1 }.Select(GroupBoxControl.HeadingFontSize));
        var group = new GroupBoxControl { HeadingLevel = 4 };
        Assert.Equal(15, ((Label)HeaderRow(group)[0]).FontSize);
        // Changing the level after construction resizes the existing title label in place.
        group.HeadingLevel = 9;
        Assert.Equal(13, ((Label)HeaderRow(group)[0]).FontSize);
    }
}
