using System.Net;
using System.Net.Sockets;
using System.Text;
using Ralmefen.Configuration.Editor.Controls.Primitives;

namespace Ralmefen.Configuration.Editor.Controls.Tests;

public class ImageProviderControlTests
{
    /// <summary>
    /// These are the bytes written for every local test image and served for the image URLs.
    /// </summary>
    static readonly byte[] Png = [0x89, 0x50, 0x4E, 0x47, 0x0D, 0x0A, 0x1A, 0x0A, 0, 0, 0, 0];

    /// <summary>
    /// The mode is switched to index 0 before browsing. The dialog answer is queued with WillPick
    /// before the click, so it is ready when the browse button asks for a file.
    /// </summary>
    static void Browse(ImageProviderControl image, string path)
    {
        var mode = image.FindByName<Picker>("_modePicker");
        if (mode.SelectedIndex != 0) Person.Pick(mode, 0);
        Person.WillPick(path);
        Person.Click(image.FindByName<Button>("_browseButton"));
    }

    [Fact]
    public void BrowsedFileIsCopiedPreviewedAcceptedAndCleared()
    {
        // Each test works in its own temporary directory, which the finally block deletes with
        // everything in it.
        var dir = Directory.CreateTempSubdirectory("j9-");
        try
        {
            var store = Path.Combine(dir.FullName, "store");
            foreach (var name in new[] { "logo.png", "badge.png", "banner.png", "icon.png" }) File.WriteAllBytes(Path.Combine(dir.FullName, name), Png);
            using var host = new HostWindow();
            var logo = new ImageProviderControl { LabelText = "Logo", ImageBasePath = store };
            var banner = new ImageProviderControl { LabelText = "Banner", ImageBasePath = store };
            // The checkbox shown here is how a person accepts a pending image.
            logo.ShowEnabledCheckbox();
            host.Open(logo, banner);
            var pendingChanges = 0;
            logo.PendingImageChanged += () => pendingChanges++;

            // Browsing copies the file into the store. The entry and the preview then point at the
            // copy, not at the source file.
            Browse(logo, Path.Combine(dir.FullName, "logo.png"));
            var copy = Path.Combine(store, "logo.png");
            Assert.True(File.Exists(copy));
            Assert.Equal(copy, logo.FindByName<Entry>("_valueEntry").Text);
            Assert.Equal(copy, Assert.IsType<FileImageSource>(logo.FindByName<Image>("_previewImage").Source).File);
            Assert.True(logo.IsPreviewValid && logo.HasPendingImage && pendingChanges > 0);

            var box = logo.FindByName<CheckBox>("_enabledCheckbox");
            // Clicking the box accepts the pending copy: Value takes the copy's path and the
            // feature is enabled. The box is then disabled, because nothing is left pending.
            Person.Click(box);
            Assert.Equal(copy, logo.Value);
            Assert.True(logo.IsFeatureEnabled && box.IsChecked);
            Assert.False(box.IsEnabled || logo.HasPendingImage);

            // A new browse makes an image pending again, which re-enables the box and unchecks it
            // until the new image is accepted.
            Browse(logo, Path.Combine(dir.FullName, "badge.png"));
            Assert.True(logo.HasPendingImage && box.IsEnabled);
            Assert.False(box.IsChecked);
            Person.Click(box);
            Assert.Equal(Path.Combine(store, "badge.png"), logo.Value);
            Assert.True(box.IsChecked && logo.IsFeatureEnabled);

            Browse(banner, Path.Combine(dir.FullName, "banner.png"));
            // Banner has no checkbox, so TryAcceptPending is the only way to accept its image.
            Assert.True(banner.TryAcceptPending());
            Assert.Equal(Path.Combine(store, "banner.png"), banner.Value);
            Assert.True(banner.IsFeatureEnabled);
            var clear = banner.FindByName<Button>("_clearButton");
            // Clearing an accepted image empties Value and disables the feature, but the stored
            // file stays on disk.
            Person.Click(clear);
            Assert.True(File.Exists(Path.Combine(store, "banner.png")));
            Assert.Equal("", banner.Value);
            Assert.False(banner.IsFeatureEnabled);

            Browse(banner, Path.Combine(dir.FullName, "icon.png"));
            Assert.True(File.Exists(Path.Combine(store, "icon.png")));
            // Clearing icon.png while it is still pending deletes the copy and puts the
            // placeholder back.
            Person.Click(clear);
            Assert.False(File.Exists(Path.Combine(store, "icon.png")));
            Assert.Equal("", banner.FindByName<Entry>("_valueEntry").Text);
            Assert.Equal("No image", banner.FindByName<Label>("_placeholderLabel").Text);
            Assert.False(banner.IsPreviewValid);

            var other = Directory.CreateDirectory(Path.Combine(dir.FullName, "other")).FullName;
            // The source has the same name as an existing copy but different contents (one extra
            // byte). The existing logo.png must stay as it was, and the new copy takes the name
            // "logo (2).png".
            File.WriteAllBytes(Path.Combine(other, "logo.png"), [.. Png, 1]);
            Browse(banner, Path.Combine(other, "logo.png"));
            Assert.Equal(Png, File.ReadAllBytes(copy));
            Assert.Equal(Path.Combine(store, "logo (2).png"), banner.FindByName<Entry>("_valueEntry").Text);
            // The stored copy itself is browsed and then cleared; the file must survive.
            Browse(banner, copy);
            Person.Click(clear);
            Assert.True(File.Exists(copy));
        }
        finally { dir.Delete(true); }
    }

    [Fact]
    public void StoredFileValueResolvesAgainstBasePathAndAMissingOneIsCleared()
    {
        var dir = Directory.CreateTempSubdirectory("j9-");
        try
        {
            File.WriteAllBytes(Path.Combine(dir.FullName, "logo.png"), Png);
            using var host = new HostWindow();
            var stored = new ImageProviderControl { ImageBasePath = dir.FullName, Value = "file:///logo.png" };
            var gone = new ImageProviderControl { ImageBasePath = dir.FullName };
            host.Open(stored, gone);

            Assert.Equal(Path.Combine(dir.FullName, "logo.png"), stored.FindByName<Entry>("_valueEntry").Text);
            Assert.True(stored.IsPreviewValid);
            Assert.Equal("file:///logo.png", stored.Value);
            Assert.Equal("Local File", stored.FindByName<Picker>("_modePicker").SelectedItem);

            // A stored file that no longer exists is found only after the UI is pumped. Value is
            // then emptied and exactly one alert is shown.
            gone.Value = "file:///gone.png";
            Person.Pump();
            Assert.Equal("File not found", gone.FindByName<Label>("_placeholderLabel").Text);
            Assert.False(gone.IsPreviewValid);
            Assert.Equal("", gone.Value);
            Assert.Equal("Image No Longer Available", Assert.Single(host.Page.DisplayedAlerts).Title);
        }
        finally { dir.Delete(true); }
    }

    /// <summary>Answers GETs on 127.0.0.1 until the token fires: /logo.png an image (/slow.png the same, half a second late), /page.html a page, anything else 404.</summary>
    static async Task Serve(TcpListener listener, CancellationToken token)
    {
        // The server answers at most 20 connections and then returns, even if the token has not
        // fired.
        for (var i = 0; i < 20; i++)
        {
            using var client = await listener.AcceptTcpClientAsync(token);
            // An IOException from a client that disconnects early, such as the abandoned slow
            // request, is swallowed so that the loop keeps serving.
            try
            {
                var stream = client.GetStream();
                var reader = new StreamReader(stream);
                // The request target is the second space-separated token of the request line.
                var path = (await reader.ReadLineAsync(token))?.Split(' ')[1];
                // The header lines are read and discarded until the blank line that ends them,
                // before the server replies.
                while (!string.IsNullOrEmpty(await reader.ReadLineAsync(token))) { }
                if (path == "/slow.png") await Task.Delay(500, token);
                var (status, type, body) = path switch
                {
                    "/logo.png" or "/slow.png" => ("200 OK", "image/png", Png),
                    "/page.html" => ("200 OK", "text/html", Encoding.UTF8.GetBytes("<html></html>")),
                    _ => ("404 Not Found", "text/plain", Encoding.UTF8.GetBytes("missing")),
                };
                // Content-Length together with Connection: close lets the client know where the
                // body ends.
                var head = $"HTTP/1.1 {status}\r\nContent-Type: {type}\r\nContent-Length: {body.Length}\r\nConnection: close\r\n\r\n";
                await stream.WriteAsync(Encoding.ASCII.GetBytes(head).Concat(body).ToArray(), token);
            }
            catch (IOException) { }
        }
    }

    [Fact]
    public async Task UrlIsFetchedAndEachFailureIsNamed()
    {
        // A loopback port is bound, its number is read, and the listener is stopped, so connecting
        // to that port should fail with "Could not reach URL".
        var closed = new TcpListener(IPAddress.Loopback, 0);
        closed.Start();
        var closedPort = ((IPEndPoint)closed.LocalEndpoint).Port;
        closed.Stop();
        var listener = new TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        // Cancelling after 30 seconds puts a limit on the server task if the test stalls.
        using var stop = new CancellationTokenSource(TimeSpan.FromSeconds(30));
        // The server task is not awaited here. It runs alongside the test and is awaited in the
        // finally block.
        var server = Serve(listener, stop.Token);
        try
        {
            var site = $"http://127.0.0.1:{((IPEndPoint)listener.LocalEndpoint).Port}";
            using var host = new HostWindow();
            var image = new ImageProviderControl { LabelText = "Logo" };
            image.ShowEnabledCheckbox();
            host.Open(image);
            var entry = image.FindByName<Entry>("_valueEntry");
            var placeholder = image.FindByName<Label>("_placeholderLabel");
            var box = image.FindByName<CheckBox>("_enabledCheckbox");

            // Pasting a URL starts an asynchronous fetch, so the result is polled with WaitUntil
            // rather than checked right away.
            Person.Paste(entry, site + "/logo.png");
            Assert.True(Person.WaitUntil(() => image.IsPreviewValid));
            // A fetched image is previewed from a stream, not from a file.
            Assert.IsType<StreamImageSource>(image.FindByName<Image>("_previewImage").Source);
            Assert.True(box.IsEnabled);

            // Each kind of failure leaves its own placeholder text, and it also turns off both the
            // preview and the checkbox.
            foreach (var (url, message) in new[]
            {
                (site + "/nothing.png", "Server returned 404"),
                (site + "/page.html", "URL does not point to an image"),
                ($"http://127.0.0.1:{closedPort}/logo.png", "Could not reach URL"),
            })
            {
                Person.Paste(entry, url);
                Assert.True(Person.WaitUntil(() => placeholder.Text == message), message);
                Assert.False(image.IsPreviewValid || box.IsEnabled);
            }

            // With no valid image, acceptance fails. Checking the box shows an alert that carries
            // the last failure's message, and the box is then unchecked again.
            Assert.False(image.TryAcceptPending());
            box.IsChecked = true;
            Assert.Equal(("Cannot Accept Image", "Could not reach URL"), Assert.Single(host.Page.DisplayedAlerts));
            Assert.False(box.IsChecked || image.IsFeatureEnabled);
            Assert.Equal("", image.Value);

            // The entry is cleared before the half-second response arrives. The late image must
            // not turn the preview back on, even after 1.5 seconds of waiting.
            Person.Paste(entry, site + "/slow.png");
            Person.Paste(entry, "");
            Assert.False(Person.WaitUntil(() => image.IsPreviewValid, 1500));
            Assert.False(box.IsEnabled);
            Assert.Equal("No image", placeholder.Text);
        }
        finally
        {
            // Cancelling and then stopping the listener ends the server loop. The server task is
            // awaited for at most 5 seconds.
            stop.Cancel();
            listener.Stop();
            await Task.WhenAny(server, Task.Delay(5000));
        }
    }
}
