/*
 * Checks the label behaviour that five labelled controls share, read through dynamic because they
 * share no base type: the estimated natural label width, the required mark, the pinned label
 * column with the input offset it produces, and the description info icon.
 */
using Ralmefen.Configuration.Editor.Controls.Primitives;

namespace Ralmefen.Configuration.Editor.Controls.Tests;

public class LabelAlignmentTests
{
    static FormattedString Description(params string[] spans)
    {
        var text = new FormattedString();
        foreach (var span in spans) text.Spans.Add(new Span { Text = span });
        return text;
    }

    [Fact]
    public void LabelledControlsMarkRequiredAlignOnThePinnedLabelColumnAndShowTheirDescription()
    {
        using var host = new HostWindow();
        ContentView[] controls = [new FieldEntryControl { LabelText = "Server address" }, new CheckboxFieldControl { LabelText = "Enabled" },
            new LabelPickerControl { LabelText = "Mode" }, new GenericListEditorControl { LabelText = "Hosts", Items = [] }, new ImageProviderControl { LabelText = "Logo" }];
        Label Part(int i, string name) => controls[i].FindByName<Label>(name);

        // Before any column width is pinned, every control reports an input offset of 0.
        Assert.All(controls, c => Assert.Equal(0d, (double)((dynamic)c).InputColumnOffset));
        var natural = controls.Select(c => (double)((dynamic)c).NaturalLabelWidth).ToArray();
        // The natural width is the character count times the font size times 0.6. For example,
        // "Enabled" gives 7 × 14 × 0.6 = 58.8, and the entry's label uses 13-point text, giving 14
        // × 13 × 0.6 = 109.2.
        Assert.Equal(new[] { 14 * 13 * 0.6, 7 * 14 * 0.6, 4 * 14 * 0.6, 5 * 14 * 0.6, 4 * 14 * 0.6 }, natural);
        Assert.Equal(FontAttributes.None, Part(0, "_labelText").FontAttributes);

        ((FieldEntryControl)controls[0]).SetRequired(true);
        ((GenericListEditorControl)controls[3]).SetRequired(true);
        ((GenericListEditorControl)controls[3]).SetRequired(false);
        ((LabelPickerControl)controls[2]).SetRequired(true);
        // The required mark is shown through its opacity. Calling SetRequired(false) after
        // SetRequired(true) hides it again.
        Assert.Equal(new[] { 1d, 0, 1, 0, 0 }, controls.Select((_, i) => Part(i, "_requiredMark").Opacity));

        host.Open(controls);
        // Every control is pinned to the widest natural width, 109.2, so their inputs line up.
        foreach (dynamic c in controls) c.SetLabelColumnWidth(natural.Max());
        // padding + pinned label + " *" (2 * 12 * 0.55) + ⓘ (14 * 0.55 + 4) + 8
        var padding = new[] { 8, 8, 8, 7, 8 };
        for (var i = 0; i < controls.Length; i++)
        {
            Assert.Equal(natural.Max(), Part(i, "_labelText").Width);
            // Worked example for 8 of padding: 8 + 109.2 + 13.2 + 11.7 + 8 = 150.1, compared to 6
            // decimal places.
            Assert.Equal(padding[i] + natural.Max() + 13.2 + 11.7 + 8, (double)((dynamic)controls[i]).InputColumnOffset, 6);
        }

        // A whitespace-only or null description hides the info icon. Otherwise the spans are
        // joined and trimmed, so " Where " and "it runs " become "Where it runs".
        for (var i = 0; i < controls.Length; i++) ((dynamic)controls[i]).DescriptionFormattedText = Description(" Where ", "it runs ");
        ((dynamic)controls[1]).DescriptionFormattedText = Description("  ");
        ((dynamic)controls[4]).DescriptionFormattedText = null;
        Assert.Equal(new[] { 1d, 0, 1, 1, 0 }, controls.Select((_, i) => Part(i, "_infoIcon").Opacity));
        Assert.Equal("Where it runs", ToolTipProperties.GetText(Part(3, "_infoIcon")));
        Assert.Equal("Where it runs", ToolTipProperties.GetText(Part(0, "_infoIcon")));
    }
}
