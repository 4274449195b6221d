using System.Security.Cryptography;
using Microsoft.Maui.Storage;
using Ralmefen.Configuration.Editor.Controls.Primitives;

namespace Ralmefen.Configuration.Editor.Controls.Tests;

public class FilePickerControlTests
{
    /// <summary>
    /// Queues the path the next file dialog returns, then clicks Browse. A null path plays a
    /// cancelled dialog.
    /// </summary>
    static void Browse(FilePickerControl picker, string? path)
    {
        Person.WillPick(path);
        Person.Click(picker.FindByName<Button>("_browseBtn"));
    }

    [Fact]
    public void BrowsePicksFileAndMd5GatesTheCommit()
    {
        var dir = Directory.CreateTempSubdirectory("j7-");
        try
        {
            // The upper-case extension shows that SelectedExtension comes back lower-cased as
            // ".json".
            var path = Path.Combine(dir.FullName, "Settings.JSON");
            File.WriteAllText(path, "{ \"port\": 8080 }");
            // Convert.ToHexString gives upper-case hex. The control compares sums without regard
            // to case or dashes, as the steps below show.
            var md5 = Convert.ToHexString(MD5.HashData(File.ReadAllBytes(path)));
            using var host = new HostWindow();
            var plain = new FilePickerControl { LabelText = "Config", FileTypes = [".json"] };
            var verified = new FilePickerControl { LabelText = "Package", ShowMd5 = true, Md5Required = true };
            host.Open(plain, verified);

            Browse(plain, path);
            Assert.Equal([".json"], ((PickOptions)Person.LastPicker!).FileTypes!.Value);
            Assert.Equal("Settings.JSON", plain.FindByName<Entry>("_fileEntry").Text);
            Assert.Equal((path, "Settings.JSON", ".json"), (plain.SelectedFilePath, plain.SelectedFileName, plain.SelectedExtension));
            Assert.True(plain.IsValueCommitted);
            // A cancelled dialog keeps the earlier selection.
            Browse(plain, null);
            Assert.Equal("Settings.JSON", plain.FindByName<Entry>("_fileEntry").Text);
            Assert.Equal(path, plain.SelectedFilePath);

            var sum = verified.FindByName<Entry>("_md5Entry");
            var error = verified.FindByName<Label>("_md5ErrorLabel");
            Assert.True(verified.FindByName<VerticalStackLayout>("_md5Section").IsVisible);
            // With Md5Required, a picked file stays uncommitted until a matching sum is entered.
            // No error shows before any sum is typed.
            Browse(verified, path);
            Assert.Equal(path, verified.SelectedFilePath);
            Assert.False(verified.IsValueCommitted);
            Assert.False(error.IsVisible);

            // A wrong sum keeps the file uncommitted. The error names both the typed sum and the
            // file's sum in lower case.
            Person.Paste(sum, "0123456789abcdef0123456789abcdef");
            Assert.False(verified.IsValueCommitted);
            Assert.True(error.IsVisible);
            Assert.Contains("0123456789abcdef0123456789abcdef", error.Text);
            Assert.Contains(md5.ToLowerInvariant(), error.Text);

            // The right sum split into dashed groups of 8 still matches.
            Person.Paste(sum, string.Join("-", md5.Chunk(8).Select(c => new string(c))));
            Assert.True(verified.IsValueCommitted);
            Assert.False(error.IsVisible);
            Assert.True(verified.FindByName<Label>("_md5ValidLabel").IsVisible);
        }
        finally { dir.Delete(true); }
    }

    [Fact]
    public void Md5MismatchUncommitsEvenWhenOptionalAndAnEarlyChecksumWaitsForTheFile()
    {
        var dir = Directory.CreateTempSubdirectory("j7-");
        try
        {
            var path = Path.Combine(dir.FullName, "a.bin");
            File.WriteAllBytes(path, [1, 2, 3]);
            var md5 = Convert.ToHexString(MD5.HashData(File.ReadAllBytes(path))).ToLowerInvariant();
            using var host = new HostWindow();
            var optional = new FilePickerControl { ShowMd5 = true };
            var required = new FilePickerControl { ShowMd5 = true, Md5Required = true };
            host.Open(optional, required);

            // Without Md5Required a file commits on its own, but a wrong sum entered later
            // uncommits it. Spaces around a sum are trimmed.
            Browse(optional, path);
            Assert.True(optional.IsValueCommitted);
            Person.Paste(optional.FindByName<Entry>("_md5Entry"), "ffff");
            Assert.False(optional.IsValueCommitted);
            Assert.True(optional.FindByName<Label>("_md5ErrorLabel").IsVisible);
            Person.Paste(optional.FindByName<Entry>("_md5Entry"), $"  {md5}  ");
            Assert.True(optional.IsValueCommitted);

            // A sum entered before any file is picked commits nothing. It is checked once the file
            // arrives.
            Person.Paste(required.FindByName<Entry>("_md5Entry"), md5);
            Assert.False(required.IsValueCommitted);
            Assert.False(required.FindByName<Label>("_md5ValidLabel").IsVisible);
            Browse(required, path);
            Assert.True(required.IsValueCommitted);
            Assert.True(required.FindByName<Label>("_md5ValidLabel").IsVisible);
        }
        finally { dir.Delete(true); }
    }
}
