/*
 * Checks that a password entry forwards its placeholder and password to the inner entry, masks
 * typed text, and lets the eye label switch masking on and off without changing the text.
 */
using Ralmefen.Configuration.Editor.Controls.Primitives;

namespace Ralmefen.Configuration.Editor.Controls.Tests;

public class PasswordEntryControlTests
{
    [Fact]
    public void PersonTypesMaskedPasswordAndTheEyeRevealsAndMasksIt()
    {
        using var host = new HostWindow();
        var login = new PasswordEntryControl { Placeholder = "Password" };
        var proxy = new PasswordEntryControl { Password = "hunter2" };
        host.Open(login, proxy);
        Entry entry = login.FindByName<Entry>("TheEntry"), proxyEntry = proxy.FindByName<Entry>("TheEntry");
        var eye = login.FindByName<Label>("_eyeIcon");

        Assert.Equal(("Password", "hunter2"), (entry.Placeholder, proxyEntry.Text));
        Person.Type(entry, "s3cret");
        // Typed text reaches Password while it stays masked.
        Assert.Equal(("s3cret", true, "\uED1A"), (login.Password, entry.IsPassword, eye.Text));
        // Each tap flips masking and swaps the eye glyph. The text itself is never touched.
        Person.Tap(eye);
        Assert.Equal(("s3cret", false, "\uE7B3"), (entry.Text, entry.IsPassword, eye.Text));
        Person.Tap(eye);
        Assert.Equal(("s3cret", true, "\uED1A"), (entry.Text, entry.IsPassword, eye.Text));
        Assert.True(proxyEntry.IsPassword);

        // An empty password clears the entry, and the eye still unmasks it.
        proxy.Password = "";
        Assert.Equal("", proxyEntry.Text);
        Person.Tap(proxy.FindByName<Label>("_eyeIcon"));
        Assert.Equal(("", false), (proxy.Password, proxyEntry.IsPassword));
    }
}
