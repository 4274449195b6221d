using Ralmefen.Configuration.Editor.Controls.Primitives;

namespace Ralmefen.Configuration.Editor.Controls.Tests;

public class DirectoryPickerControlTests
{
    [Fact]
    public void BrowsePicksFolderOnTheAppWindowAndCancelKeepsIt()
    {
        var dir = Directory.CreateTempSubdirectory("j8-");
        try
        {
            using var host = new HostWindow();
            var output = new DirectoryPickerControl { LabelText = "Output" };
            var logs = new DirectoryPickerControl { LabelText = "Logs", SelectedPath = "/var/log/app" };
            host.Open(output, logs);
            var entry = output.FindByName<Entry>("_dirEntry");
            var browse = output.FindByName<Button>("_browseBtn");

            Person.WillPick(dir.FullName);
            Person.Click(browse);
            // A desktop WinRT picker needs an owner window, and it must be the app's own window
            // handle.
            var picker = Assert.IsType<Windows.Storage.Pickers.FolderPicker>(Person.LastPicker);
            Assert.Equal(WinRT.Interop.WindowNative.GetWindowHandle(host.Window.Handler!.PlatformView!), picker.WindowHandle);
            Assert.Equal(dir.FullName, entry.Text);
            Assert.Equal(dir.FullName, output.SelectedPath);

            // Nothing is queued for this click, so the browse is cancelled and the earlier path
            // must stay.
            Person.Click(browse);
            Assert.Equal(dir.FullName, entry.Text);
            Assert.Equal(dir.FullName, output.SelectedPath);
            // The other picker keeps its own path.
            Assert.Equal("/var/log/app", logs.FindByName<Entry>("_dirEntry").Text);
        }
        finally { dir.Delete(true); }
    }
}
