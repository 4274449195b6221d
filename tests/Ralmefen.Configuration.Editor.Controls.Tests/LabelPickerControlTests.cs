/*
 * Checks that a labelled picker lists each item's display text, keeps SelectedItem and the
 * picker's index in step in both directions, and sizes itself to its longest item.
 */
using Ralmefen.Configuration.Editor.Controls.Primitives;
using Ralmefen.Configuration.Editor.Controls.Primitives.Models;

namespace Ralmefen.Configuration.Editor.Controls.Tests;

public class LabelPickerControlTests
{
    [Fact]
    public void PickerListsDisplaysTakesThePickAndIsAsWideAsItsLongestItem()
    {
        using var host = new HostWindow();
        List<DropdownItem> modes = [new() { value = "f", display = "Fast" }, new() { value = "t", display = "Balanced and thorough" }];
        var mode = new LabelPickerControl { LabelText = "Mode", ItemsSource = modes };
        var yesNo = new LabelPickerControl { LabelText = "Cache", ItemsSource = new List<DropdownItem> { new() { value = "y", display = "Yes" }, new() { value = "n", display = "No" } } };
        host.Open(mode, yesNo);
        var picker = mode.FindByName<Picker>("ThePicker");

        Assert.Equal(["Fast", "Balanced and thorough"], picker.Items);
        Person.Pick(picker, 1);
        // The pick maps back to the same DropdownItem instance, not to a copy or to its value
        // string.
        Assert.Same(modes[1], mode.SelectedItem);
        mode.SelectedItem = modes[0];
        Assert.Equal(0, picker.SelectedIndex);

        // The width is the longest display text times the font size times 0.55, plus 52. "Balanced
        // and thorough" gives 21 × 14 × 0.55 + 52 = 213.7.
        Assert.Equal(21 * 14 * 0.55 + 52, picker.Width, 3);
        // The short items would give 3 × 14 × 0.55 + 52 = 75.1, so the width stays at 120.
        Assert.Equal(120, yesNo.FindByName<Picker>("ThePicker").Width);
    }
}
