/*
 * Checks SpotlightService, the single shared instance that decides which control is highlighted.
 * Hover lights a control, focus holds the light against later hover, and edit and search locks
 * outrank both. Because Instance is shared, the lock test unregisters its objects and unsubscribes
 * in finally, and test parallelisation is turned off for the assembly.
 */
using Ralmefen.Configuration.Editor.Controls.Primitives;
using Ralmefen.Configuration.Editor.Controls.Services;

namespace Ralmefen.Configuration.Editor.Controls.Tests;

public class SpotlightServiceTests
{
    /// <summary>
    /// A control counts as lit only when its label is bold and coloured with the current spotlight
    /// colour.
    /// </summary>
    static bool IsLit(View control)
    {
        var label = control.FindByName<Label>("_labelText");
        return label.FontAttributes == FontAttributes.Bold && label.TextColor.Equals(SpotlightColors.Current);
    }

    [Fact]
    public void HoverSpotlightsAndFocusHoldsItUntilFocusLeaves()
    {
        using var host = new HostWindow();
        var host1 = new FieldEntryControl { LabelText = "Host" };
        var enabled = new CheckboxFieldControl { LabelText = "Enabled" };
        host.Open(host1, enabled);

        Person.PointTo(host1.FindByName<Entry>("TheEntry"));
        Assert.True(IsLit(host1));
        Assert.False(IsLit(enabled));
        Assert.Equal(Color.FromArgb("#512BD4"), SpotlightColors.Current);

        var box = enabled.FindByName<CheckBox>("_theCheckbox");
        // Clicking the box focuses it, and focus keeps the spotlight even after the pointer moves
        // to host1.
        Person.Click(box);
        Person.PointTo(host1);
        Assert.True(IsLit(enabled));
        Assert.False(IsLit(host1));

        // Once focus leaves, the spotlight goes back to the control still under the pointer.
        box.Unfocus();
        Assert.True(IsLit(host1));
        Assert.False(IsLit(enabled));
    }

    [Fact]
    public void LocksOutrankHoverAndGoAsTheRulesSay()
    {
        var spotlight = SpotlightService.Instance;
        object outer = new(), inner = new(), editor = new(), searcher = new(), stranger = new();
        var seen = new List<object?>();
        Action<object?> record = seen.Add;
        foreach (var c in new[] { outer, inner, editor, searcher }) spotlight.Register(c);
        spotlight.ActiveControlChanged += record;
        try
        {
            // Activations stack. An unregistered object such as stranger is ignored, and clearing
            // inner falls back to outer.
            spotlight.SetActive(outer);
            spotlight.SetActive(inner);
            spotlight.SetActive(stranger);
            Assert.Same(inner, spotlight.Active);
            spotlight.ClearActive(inner);
            Assert.Same(outer, spotlight.Active);

            // A search lock outranks an edit lock, and both outrank SetActive.
            spotlight.SetEditLock(editor);
            spotlight.SetSearchLock(searcher);
            spotlight.SetActive(inner);
            Assert.Same(searcher, spotlight.Active);
            // Clearing the edit lock leaves searcher active. ClearSearchLock passed the wrong
            // owner does nothing.
            spotlight.ClearEditLock(editor);
            spotlight.ClearSearchLock(editor);
            Assert.Same(searcher, spotlight.Active);
            // A background tap releases the search lock, and the spotlight falls back to inner.
            spotlight.ClearSearchLockOnBackgroundTap();
            Assert.Same(inner, spotlight.Active);

            spotlight.SetEditLock(editor);
            // Tapping a control moves the spotlight to it even while an edit lock is held.
            spotlight.NotifyControlTap(searcher);
            Assert.Same(searcher, spotlight.Active);
            // Unregistering the lock holder drops its lock. After that, locking with the
            // unregistered editor has no effect.
            spotlight.Unregister(editor);
            Assert.Same(inner, spotlight.Active);
            spotlight.SetEditLock(editor);
            Assert.Same(inner, spotlight.Active);

            // searcher appears twice in a row, so a listener cannot assume each raise marks a
            // change.
            Assert.Equal([outer, inner, outer, editor, searcher, searcher, inner, editor, searcher, inner], seen);
        }
        finally
        {
            spotlight.ActiveControlChanged -= record;
            foreach (var c in new[] { outer, inner, editor, searcher }) spotlight.Unregister(c);
        }
    }

    [Fact]
    public void UnloadedControlDropsOutOfTheSpotlight()
    {
        using var host = new HostWindow();
        var group = new GroupBoxControl { LabelText = "Server" };
        var port = new FieldEntryControl { LabelText = "Port" };
        var name = new FieldEntryControl { LabelText = "Name" };
        group.AddChild(port);
        host.Open(group, name);

        Person.PointTo(name);
        // Focusing the entry takes the spotlight from the pointed-at name.
        port.FocusEntry();
        Assert.Same(port, SpotlightService.Instance.Active);
        Assert.True(SpotlightService.IsDescendantOf(port, group));

        // Removing port from the group unloads it, and the spotlight falls back to the hovered
        // name.
        group.ContentStack.Remove(port);
        Assert.Same(name, SpotlightService.Instance.Active);
        Assert.True(IsLit(name));
    }
}
