using Ralmefen.Configuration.Editor.Controls.Primitives;

namespace Ralmefen.Configuration.Editor.Controls.Tests;

public class FieldEntryControlTests
{
    [Fact]
    public void PersonTypesFilteredTextAndSeesValidatorAndExternalErrors()
    {
        using var host = new HostWindow();
        var port = new FieldEntryControl { LabelText = "Port", DataType = "int", Validator = s => s == "" ? "Port is required" : null };
        var ratio = new FieldEntryControl { LabelText = "Ratio", DataType = "double", ValidationMode = "post", Validator = s => s.Length > 3 ? "Too precise" : null };
        host.Open(port, ratio);
        Entry portEntry = port.FindByName<Entry>("TheEntry"), ratioEntry = ratio.FindByName<Entry>("TheEntry");

        // Typing "12a3" into an int field drops the letter, so the entry and EntryText both read
        // "123". The validator only rejects empty text, so there is no error.
        Person.Type(portEntry, "12a3");
        Assert.Equal(("123", "123", false), (portEntry.Text, port.EntryText, port.HasValidationError));
        port.EntryText = "8080";
        Assert.Equal("8080", portEntry.Text);
        // Setting EntryText from code still runs the inline validator, and the error label becomes
        // visible.
        port.EntryText = "";
        Assert.Equal("Port is required", port.ValidationErrorMessage);
        Assert.True(port.FindByName<Label>("ErrorLabel").IsVisible);

        // The double filter keeps only the first dot, so "1.2.3" becomes "1.23". In post mode
        // nothing is validated while typing, so there is no error yet even though the text is over
        // 3 characters.
        Person.Type(ratioEntry, "1.2.3");
        Assert.Equal(("1.23", "1.23", false), (ratioEntry.Text, ratio.EntryText, ratio.HasValidationError));
        // Focus moving to another field is what triggers validation in post mode.
        Person.Click(portEntry);
        Assert.Equal("Too precise", ratio.ValidationErrorMessage);

        Person.Type(portEntry, "80");
        // An external error shows only on the control it was set on.
        ratio.SetExternalError("Ratio is taken");
        Assert.Equal((false, "Ratio is taken"), (port.HasValidationError, ratio.ValidationErrorMessage));
        ratio.SetExternalError(null);
        Assert.False(ratio.FindByName<Label>("ErrorLabel").IsVisible);
    }

    [Fact]
    public void FilterInputKeepsDigitsForIntDigitsAndFirstDotForDoubleAndAllElse()
    {
        // The int filter drops the minus sign and the dot as well, so "-4.5x" keeps only "45". The
        // double filter also drops the minus but keeps the first dot.
        Assert.Equal("45", FieldEntryControl.FilterInput("-4.5x", "int"));
        Assert.Equal(".51", FieldEntryControl.FilterInput("a-.5.1", "double"));
        Assert.Equal("-4.5x", FieldEntryControl.FilterInput("-4.5x", "string"));
        Assert.Equal("", FieldEntryControl.FilterInput("", "int"));
    }

    [Fact]
    public void InlineValidatesEachChangeWhilePostWaitsForFocusToLeave()
    {
        using var host = new HostWindow();
        Func<string, string?> noSpaces = s => s.Contains(' ') ? "No spaces" : null;
        var inline = new FieldEntryControl { Validator = noSpaces };
        var post = new FieldEntryControl { ValidationMode = "post", Validator = noSpaces };
        var plain = new FieldEntryControl();
        host.Open(inline, post, plain);

        Person.Type(inline.FindByName<Entry>("TheEntry"), "a b");
        Assert.Equal("No spaces", inline.ValidationErrorMessage);
        Person.Paste(inline.FindByName<Entry>("TheEntry"), "ab");
        Assert.False(inline.HasValidationError);

        var postEntry = post.FindByName<Entry>("TheEntry");
        Person.Type(postEntry, "a b");
        Assert.False(post.HasValidationError);
        post.CommitAndValidate();
        // CommitAndValidate runs the post validator and takes focus off the entry.
        Assert.Equal((false, "No spaces"), (postEntry.IsFocused, post.ValidationErrorMessage));

        // With no validator, CommitAndValidate clears an earlier external error.
        plain.SetExternalError("Stale");
        plain.CommitAndValidate();
        Assert.False(plain.HasValidationError);
    }
}
