/*
 * Checks that a search bar raises its events in the order a person's actions produce them, and
 * that host settings reach the inner entry, border and icons. Showing an icon reserves entry
 * margin on that side.
 */
using Microsoft.Maui.Controls.Shapes;
using Ralmefen.Configuration.Editor.Controls.Primitives;

namespace Ralmefen.Configuration.Editor.Controls.Tests;

public class SearchBarControlTests
{
    [Fact]
    public void PersonSearchesAndHostSettingsReachTheInnerViews()
    {
        using var host = new HostWindow();
        var search = new SearchBarControl { Placeholder = "Search", LeftIconText = "🔍", FontSize = 16, CornerRadius = 12,
            StrokeColor = Colors.Red, ClearButtonVisibility = ClearButtonVisibility.WhileEditing };
        var plain = new SearchBarControl();
        var seen = new List<string>();
        search.TextChanged += (_, e) => seen.Add(e.NewTextValue!);
        search.Completed += (_, _) => seen.Add("completed");
        search.EntryFocused += (_, _) => seen.Add("focused");
        search.EntryUnfocused += (_, _) => seen.Add("unfocused");
        host.Open(search, plain);
        Entry entry = search.FindByName<Entry>("_entry"), plainEntry = plain.FindByName<Entry>("_entry");

        Person.Type(entry, "ab");
        Person.PressReturn(entry);
        Person.Click(plainEntry);
        // The expected order is focus when typing starts, one text change per character, completed
        // on return, and unfocus when the other bar's entry is clicked.
        Assert.Equal(["focused", "a", "ab", "completed", "unfocused"], seen);
        Assert.Equal(("ab", ""), (search.Text, plain.Text));
        // Setting Text from code pushes it into the inner entry.
        search.Text = "xyz";
        Assert.Equal("xyz", entry.Text);

        var border = search.FindByName<Border>("_border");
        Assert.Equal((16d, 16d, ClearButtonVisibility.WhileEditing, "Search"), (entry.FontSize, search.FindByName<Label>("_leftIcon").FontSize, entry.ClearButtonVisibility, entry.Placeholder));
        Assert.Equal((12d, Colors.Red), (((RoundRectangle)border.StrokeShape!).CornerRadius.TopLeft, ((SolidColorBrush)border.Stroke!).Color));
        Assert.Equal((true, false), (search.FindByName<Grid>("_leftContainer").IsVisible, search.FindByName<Grid>("_rightContainer").IsVisible));
        // A visible left icon reserves 2 × 16 × 0.55 = 17.6 of left margin.
        Assert.Equal((2 * 16 * 0.55, 0d), (entry.Margin.Left, entry.Margin.Right));
        Assert.Equal((false, false), (plain.FindByName<Grid>("_leftContainer").IsVisible, plain.FindByName<Grid>("_rightContainer").IsVisible));
        // With nothing set, all font sizes default to 13.
        Assert.Equal((13d, 13d, 13d, 13d), (plain.FontSize, plainEntry.FontSize, plain.FindByName<Label>("_leftIcon").FontSize, plain.FindByName<Label>("_rightIcon").FontSize));

        search.LeftIconText = null;
        search.RightIconText = "✕";
        Assert.Equal((false, true), (search.FindByName<Grid>("_leftContainer").IsVisible, search.FindByName<Grid>("_rightContainer").IsVisible));
        // A visible right icon reserves only 16 × 0.55 = 8.8 on the right. Removing the left icon
        // drops the left margin to 0.
        Assert.Equal((0d, 16 * 0.55), (entry.Margin.Left, entry.Margin.Right));
    }
}
