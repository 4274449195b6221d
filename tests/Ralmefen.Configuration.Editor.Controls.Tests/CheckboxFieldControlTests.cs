using Ralmefen.Configuration.Editor.Controls.Primitives;
using Ralmefen.Configuration.Editor.Controls.Services;

namespace Ralmefen.Configuration.Editor.Controls.Tests;

public class CheckboxFieldControlTests
{
    [Fact]
    public void PersonTicksBoxesAndALabelTapFocusesTheBoxUnderTheEditLock()
    {
        using var host = new HostWindow();
        var enabled = new CheckboxFieldControl { LabelText = "Enabled" };
        var verbose = new CheckboxFieldControl { LabelText = "Verbose", IsChecked = true };
        host.Open(enabled, verbose);
        CheckBox box = enabled.FindByName<CheckBox>("_theCheckbox"), verboseBox = verbose.FindByName<CheckBox>("_theCheckbox");
        Color Ring() => ((SolidColorBrush)enabled.FindByName<Border>("_checkboxBorder").Stroke!).Color;

        Assert.Equal((false, true), (box.IsChecked, verboseBox.IsChecked));
        Person.PointTo(box);
        Person.Click(box);
        Assert.Equal(SpotlightColors.Current, Ring());
        // Losing focus while the pointer still hovers keeps the control active but drops the ring,
        // so only focus shows it.
        box.Unfocus();
        Assert.Same(enabled, SpotlightService.Instance.Active);
        Assert.Equal(Colors.Transparent, Ring());
        Person.PointTo(null);
        Person.Click(verboseBox);
        Assert.Equal((true, false), (enabled.IsChecked, verbose.IsChecked));
        // The control's property drives the inner box.
        enabled.IsChecked = false;
        Assert.False(box.IsChecked);

        // A label tap must focus the box without toggling it.
        Person.Tap(enabled.FindByName<Label>("_labelText"));
        Assert.Equal((true, false), (box.IsFocused, enabled.IsChecked));
        Assert.Same(enabled, SpotlightService.Instance.Active);
        Assert.Equal(SpotlightColors.Current, Ring());

        // Now nothing hovers, so losing focus also clears the active control.
        box.Unfocus();
        Assert.Null(SpotlightService.Instance.Active);
        Assert.Equal(Colors.Transparent, Ring());
    }
}
