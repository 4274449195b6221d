using Ralmefen.Configuration.Editor.Controls.Primitives;
using Ralmefen.Configuration.Editor.Controls.Primitives.Models;

namespace Ralmefen.Configuration.Editor.Controls.Tests;

public class SmokeTests
{
    [Fact]
    public void AllControlsLoad()
    {
        using var host = new HostWindow();
        host.Open(new FieldEntryControl { LabelText = "Name" }, new PasswordEntryControl(), new CheckboxFieldControl(),
            new LabelPickerControl { ItemsSource = new List<DropdownItem> { new() { value = "a", display = "Alpha" } } }, new SearchBarControl(), new GenericListEditorControl(),
            new FilePickerControl(), new DirectoryPickerControl(), new ImageProviderControl(),
            new TabControl { Tabs = [new TabItem { Title = "A", Content = new Label { Text = "x" } }] }, new GroupBoxControl());
        var field = (FieldEntryControl)((VerticalStackLayout)host.Page.Content!)[0];
        Assert.Equal("Name", field.FindByName<Label>("_labelText").Text);
        Assert.True(field.FindByName<Label>("_labelText").Width > 0);
    }
}
