/*
 * A password field whose eye icon toggles masking of the entered text, restoring that text if the
 * switch changes it. It exposes Password and Placeholder as bindable properties, and trims the
 * native WinUI text box once its handler is attached.
 */
using Microsoft.Maui.Layouts;
using WinRT;
using Entry = Microsoft.Maui.Controls.Entry;
using View = Microsoft.Maui.Controls.View;

namespace Ralmefen.Configuration.Editor.Controls.Primitives;

public partial class PasswordEntryControl : ContentView
{
    /// <summary>
    /// Defaults to TwoWay, so plain bindings to Password also write back to the source.
    /// </summary>
    public static readonly BindableProperty PasswordProperty = BindableProperty.Create(
        nameof(Password),
        typeof(string),
        typeof(PasswordEntryControl),
        string.Empty,
        BindingMode.TwoWay);

    public static readonly BindableProperty PlaceholderProperty = BindableProperty.Create(
        nameof(Placeholder),
        typeof(string),
        typeof(PasswordEntryControl),
        string.Empty,
        BindingMode.OneWay);

    public string Password
    {
        get => (string)GetValue(PasswordProperty);
        set => SetValue(PasswordProperty, value);
    }

    public string Placeholder
    {
        get => (string)GetValue(PlaceholderProperty);
        set => SetValue(PlaceholderProperty, value);
    }

    /// <summary>
    /// Removes the outer border's stroke and padding.
    /// </summary>
    public void HideOuterBorder()
    {
        _rootBorder.StrokeThickness = 0;
        _rootBorder.Padding = new Thickness(0);
    }

    public PasswordEntryControl()
    {
        InitializeComponent();

        // Toggle password visibility
        var tap = new TapGestureRecognizer();
        tap.Tapped += (_, _) =>
        {
            var text = TheEntry.Text;
            TheEntry.IsPassword = !TheEntry.IsPassword;
            // Writing back the saved text only when it differs keeps the typed value across the
            // mode switch without an extra assignment.
            if (TheEntry.Text != text)
                TheEntry.Text = text;
            _eyeIcon.Text = TheEntry.IsPassword ? "\uED1A" : "\uE7B3";
        };

        _eyeIcon.GestureRecognizers.Add(tap);

        TheEntry.HandlerChanged += (_, _) =>
        {
            // Runs on each handler change; the native view is adjusted only when it is a WinUI
            // TextBox.
            if (TheEntry.Handler?.PlatformView is Microsoft.UI.Xaml.Controls.TextBox tb)
            {
                tb.MinHeight = 0;
                tb.Padding = new Microsoft.UI.Xaml.Thickness(8, 2, 8, 2);
            }
        };
    }
}
