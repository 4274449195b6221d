using System.Collections.ObjectModel;
using Ralmefen.Configuration.Editor.Controls.Primitives;

namespace Ralmefen.Configuration.Editor.Controls.Tests;

public class GenericListEditorControlTests
{
    /// <summary>
    /// Walks the template: the add row's parent holds the item list as its second child, and each
    /// row grid holds the cross in its second cell. Rearranging the template breaks this helper.
    /// </summary>
    static Label DeleteMark(GenericListEditorControl list, int row) =>
        (Label)((Grid)((Layout)((Layout)list.FindByName<Grid>("_addRow").Parent!)[1])[row])[1];

    [Fact]
    public void PersonAddsTrimmedItemsIsRefusedBlanksDuplicatesAndValidatorAndRemovesWithTheCross()
    {
        using var host = new HostWindow();
        var hosts = new GenericListEditorControl { LabelText = "Hosts", ItemTypeName = "host", Validator = s => s.Contains(' ') ? "No spaces" : null! };
        var tags = new GenericListEditorControl { ItemTypeName = "tag" };
        tags.Items.Add("red");
        var ports = new GenericListEditorControl { ItemTypeName = "port" };
        // Items bound to a null collection must still show the empty label.
        ports.SetBinding(GenericListEditorControl.ItemsProperty, new Binding("Ports", source: new { Ports = (ObservableCollection<string>?)null }));
        host.Open(hosts, tags, ports);
        Assert.True(ports.FindByName<Label>("_emptyLabel").IsVisible);
        Entry entry = hosts.FindByName<Entry>("ItemEntry");
        Button add = hosts.FindByName<Button>("_addButton");
        Label empty = hosts.FindByName<Label>("_emptyLabel"), error = hosts.FindByName<Label>("_validationLabel");
        // The empty label reads "No " + ItemTypeName + "s in list". Tags starts with one item, so
        // its label is hidden.
        Assert.Equal(("No hosts in list", true, false), (empty.FormattedText!.ToString(), empty.IsVisible, tags.FindByName<Label>("_emptyLabel").IsVisible));

        // Input is trimmed before it is added, and the entry is cleared after a successful add.
        Person.Type(entry, "  alpha ");
        Person.Click(add);
        Person.Type(entry, "beta");
        Person.Click(add);
        Assert.Equal(["alpha", "beta"], hosts.Items);
        Assert.Equal(("", false), (entry.Text, empty.IsVisible));

        // Blanks and duplicates are refused without a message. Only a validator failure shows
        // text, and the next keystroke hides it again.
        Person.Type(entry, "   ");
        Person.Click(add);
        Person.Type(entry, "beta");
        Person.Click(add);
        Assert.Equal(["alpha", "beta"], hosts.Items);
        Person.Paste(entry, "a b");
        Person.Click(add);
        Assert.Equal(["alpha", "beta"], hosts.Items);
        Assert.Equal(("No spaces", true), (error.Text, error.IsVisible));
        Person.Type(entry, "c");
        Assert.False(error.IsVisible);

        Assert.Equal(("✕", true), (DeleteMark(hosts, 0).Text, DeleteMark(hosts, 0).IsVisible));
        Person.Tap(DeleteMark(hosts, 0));
        Assert.Equal(["beta"], hosts.Items);
        Person.Tap(DeleteMark(hosts, 0));
        Assert.True(empty.IsVisible);

        // HideActionButtons hides both the add row and each row's cross.
        tags.HideActionButtons();
        Assert.Equal((false, false), (tags.FindByName<Grid>("_addRow").IsVisible, DeleteMark(tags, 0).IsVisible));
    }

    [Fact]
    public void TryAddItemTrimsAndRefusesBlanksAndDuplicates()
    {
        ObservableCollection<string> items = ["Alpha"];
        // The duplicate check runs after trimming and is case-sensitive: " Alpha " is refused and
        // " alpha " is added.
        Assert.False(GenericListEditorControl.TryAddItem(items, ""));
        Assert.False(GenericListEditorControl.TryAddItem(items, " \t "));
        Assert.False(GenericListEditorControl.TryAddItem(items, " Alpha "));
        Assert.True(GenericListEditorControl.TryAddItem(items, " alpha "));
        Assert.Equal(["Alpha", "alpha"], items);
    }
}
