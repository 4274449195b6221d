/*
 * A MAUI view that lets the user pick a file, shows its name and can check its MD5 hash against a
 * typed value. Browsing sets the entry text and hashes the file. It then pushes the path, name and
 * lower-case extension out through two-way bindable properties, and reports through
 * IsValueCommitted whether the choice counts as accepted. When ShowMd5 and Md5Required are both
 * true, ValidateMd5 decides that flag and reruns on every edit of the MD5 entry. The border is
 * highlighted whenever the shared spotlight service's active object is this control or one it
 * reports as related.
 */
using System;
using System.Collections.Generic;
using Ralmefen.Configuration.Editor.Controls.Services;
using Microsoft.Maui;
using Microsoft.Maui.Controls;
using Microsoft.Maui.Devices;
using Microsoft.Maui.Storage;
using System.Security.Cryptography;
using System.IO;
using Microsoft.Maui.Graphics;
using TextBox = Microsoft.UI.Xaml.Controls.TextBox;
using WinSolidColorBrush = Microsoft.UI.Xaml.Media.SolidColorBrush;
using WinColors = Microsoft.UI.Colors;

namespace Ralmefen.Configuration.Editor.Controls.Primitives;

public partial class FilePickerControl : ContentView
{
    public static readonly BindableProperty LabelTextProperty =
        BindableProperty.Create(
            nameof(LabelText),
            typeof(string),
            typeof(FilePickerControl),
            string.Empty,
            BindingMode.OneWay);

    public string LabelText
    {
        get => (string)GetValue(LabelTextProperty);
        set => SetValue(LabelTextProperty, value);
    }
    // ── BindableProperties ──────────────────────────────────────────────────

    public static readonly BindableProperty DescriptionFormattedTextProperty =
        BindableProperty.Create(
            nameof(DescriptionFormattedText),
            typeof(FormattedString),
            typeof(FilePickerControl),
            defaultValue: null,
            propertyChanged: OnDescriptionChanged);

    public FormattedString DescriptionFormattedText
    {
        get => (FormattedString)GetValue(DescriptionFormattedTextProperty);
        set => SetValue(DescriptionFormattedTextProperty, value);
    }

    /// <summary>
    /// Read only when browsing starts, so a change takes effect on the next pick; entries are
    /// handed to the picker unchanged.
    /// </summary>
    public static readonly BindableProperty FileTypesProperty =
        BindableProperty.Create(
            nameof(FileTypes),
            typeof(List<string>),
            typeof(FilePickerControl),
            defaultValue: null);

    public List<string> FileTypes
    {
        get => (List<string>)GetValue(FileTypesProperty);
        set => SetValue(FileTypesProperty, value);
    }

	/// <summary>
	/// The change callback toggles the MD5 section directly, so the section follows this value
	/// without any XAML binding.
	/// </summary>
	public static readonly BindableProperty ShowMd5Property =
	BindableProperty.Create(
		nameof(ShowMd5),
		typeof(bool),
		typeof(FilePickerControl),
		defaultValue: false,
		propertyChanged: (b, _, n) =>
			((FilePickerControl)b)._md5Section.IsVisible = (bool)n);

    public bool ShowMd5
    {
        get => (bool)GetValue(ShowMd5Property);
        set => SetValue(ShowMd5Property, value);
    }

    /// <summary>
    /// Read only during browsing and validation; changing it does not rerun ValidateMd5 on its own.
    /// </summary>
    public static readonly BindableProperty Md5RequiredProperty =
        BindableProperty.Create(
            nameof(Md5Required),
            typeof(bool),
            typeof(FilePickerControl),
            defaultValue: false);

    public bool Md5Required
    {
        get => (bool)GetValue(Md5RequiredProperty);
        set => SetValue(Md5RequiredProperty, value);
    }

    /// <summary>
    /// Two-way by default, so a path set from the binding source also updates the entry text
    /// through OnSelectedFilePathChanged.
    /// </summary>
    public static readonly BindableProperty SelectedFilePathProperty =
        BindableProperty.Create(
            nameof(SelectedFilePath),
            typeof(string),
            typeof(FilePickerControl),
            defaultValue: string.Empty,
            defaultBindingMode: BindingMode.TwoWay,
            propertyChanged: OnSelectedFilePathChanged);

    public string SelectedFilePath
    {
        get => (string)GetValue(SelectedFilePathProperty);
        set => SetValue(SelectedFilePathProperty, value);
    }

    public static readonly BindableProperty SelectedFileNameProperty =
        BindableProperty.Create(
            nameof(SelectedFileName),
            typeof(string),
            typeof(FilePickerControl),
            defaultValue: string.Empty,
            defaultBindingMode: BindingMode.TwoWay);

    public string SelectedFileName
    {
        get => (string)GetValue(SelectedFileNameProperty);
        set => SetValue(SelectedFileNameProperty, value);
    }

    public static readonly BindableProperty SelectedExtensionProperty =
        BindableProperty.Create(
            nameof(SelectedExtension),
            typeof(string),
            typeof(FilePickerControl),
            defaultValue: string.Empty,
            defaultBindingMode: BindingMode.TwoWay);

    public string SelectedExtension
    {
        get => (string)GetValue(SelectedExtensionProperty);
        set => SetValue(SelectedExtensionProperty, value);
    }

    /// <summary>
    /// One-way-to-source: the control writes acceptance state out to the bound source, and values
    /// set on the source do not flow back in.
    /// </summary>
    public static readonly BindableProperty IsValueCommittedProperty =
        BindableProperty.Create(
            nameof(IsValueCommitted),
            typeof(bool),
            typeof(FilePickerControl),
            defaultValue: false,
            defaultBindingMode: BindingMode.OneWayToSource);

    public bool IsValueCommitted
    {
        get => (bool)GetValue(IsValueCommittedProperty);
        set => SetValue(IsValueCommittedProperty, value);
    }

    // ── Internal state ──────────────────────────────────────────────────────

    private bool _suppressEntrySync;
    /// <summary>
    /// Lower-case hex hash of the last picked file; null until a pick succeeds or when hashing
    /// failed.
    /// </summary>
    private string? _actualMd5;

    // ── Constructor ─────────────────────────────────────────────────────────

    public FilePickerControl()
    {
        InitializeComponent();

        // The native WinUI TextBox exists only once a handler is attached. Its border brushes for
        // every state are therefore cleared here rather than directly in the constructor.
        _fileEntry.HandlerChanged += (_, _) =>
        {
            if (_fileEntry.Handler?.PlatformView is TextBox textBox)
            {
                textBox.Resources["TextControlBorderBrush"] = new WinSolidColorBrush(WinColors.Transparent);
                textBox.Resources["TextControlBorderBrushPointerOver"] = new WinSolidColorBrush(WinColors.Transparent);
                textBox.Resources["TextControlBorderBrushFocused"] = new WinSolidColorBrush(WinColors.Transparent);
                textBox.Resources["TextControlBorderBrushDisabled"] = new WinSolidColorBrush(WinColors.Transparent);
                textBox.MinHeight = 0;
            }
        };

        // Light-theme colour first, dark-theme colour second.
        _md5ValidLabel.SetAppThemeColor(Label.TextColorProperty,
            Color.FromArgb("#2E7D32"),
            Color.FromArgb("#81C784"));

    var pointerRecognizer = new PointerGestureRecognizer();
	pointerRecognizer.PointerEntered += (_, _) => SpotlightService.Instance.SetActive(this);
	pointerRecognizer.PointerExited  += (_, _) => SpotlightService.Instance.ClearActive(this);
	GestureRecognizers.Add(pointerRecognizer);
    // Registration and subscription happen on Loaded and are undone on Unloaded. This keeps the
    // singleton's event from holding this view after it leaves the tree.
    this.Loaded += OnSpotlightLoaded;
    this.Unloaded += OnSpotlightUnloaded;
}

    // ── Property changed ─────────────────────────────────────────────────────

    private static void OnDescriptionChanged(BindableObject b, object oldValue, object newValue)
    {
        var ctrl = (FilePickerControl)b;
        // A null or span-less FormattedString only hides the label; the previous FormattedText
        // stays assigned.
        if (newValue is FormattedString fs && fs.Spans.Count > 0)
        {
            ctrl._descLabel.FormattedText = fs;
            ctrl._descLabel.IsVisible = true;
        }
        else
        {
            ctrl._descLabel.IsVisible = false;
        }
    }

    private static void OnSelectedFilePathChanged(BindableObject b, object oldValue, object newValue)
    {
        var ctrl = (FilePickerControl)b;
        // An empty path leaves the entry text as it was rather than clearing it. OnBrowseClicked
        // resets the flag before assigning SelectedFilePath, so that assignment also runs this
        // callback.
        if (ctrl._suppressEntrySync) return;
        var path = (string)newValue;
        if (!string.IsNullOrEmpty(path))
        {
            ctrl._suppressEntrySync = true;
            ctrl._fileEntry.Text = System.IO.Path.GetFileName(path);
            ctrl._suppressEntrySync = false;
        }
    }

    // ── Visibility control ────────────────────────────────────────────────────

    public void HideActionButtons()
    {
        // Only the browse button is hidden; the entry and MD5 section are untouched.
        _browseBtn.IsVisible = false;
    }

    public void HideOuterBorder()
    {
        // A later spotlight change sets StrokeThickness back to 1 or 1.5, unless DisableSpotlight
        // was called before loading.
        _rootBorder.StrokeThickness = 0;
        _rootBorder.Padding = new Thickness(0);
    }

    // ── File browse ───────────────────────────────────────────────────────────

    private async void OnBrowseClicked(object sender, EventArgs e)
    {
        // The type list is registered only under DevicePlatform.WinUI. A null or empty list yields
        // a picker with no filter.
        var options = FileTypes is { Count: > 0 }
            ? new PickOptions
            {
                PickerTitle = "Select a file",
                FileTypes = new FilePickerFileType(new Dictionary<DevicePlatform, IEnumerable<string>>
                {
                    { DevicePlatform.WinUI, FileTypes }
                })
            }
            : new PickOptions { PickerTitle = "Select a file" };

        var result = await FilePicker.PickAsync(options);
        // A cancelled picker returns null and leaves every property and label unchanged.
        if (result is null) return;

        _suppressEntrySync = true;
        _fileEntry.Text = result.FileName;
        _suppressEntrySync = false;

        // A failed hash shows the file error label, but the selection is still published below.
        _actualMd5 = ComputeMd5(result.FullPath);
        _fileErrorLabel.IsVisible = _actualMd5 is null;

        SelectedFilePath = result.FullPath;
        SelectedFileName = result.FileName;

        // For example, "Config.JSON" gives ".json", and a name with no extension gives an empty
        // string.
        SelectedExtension = Path.GetExtension(result.FileName).ToLowerInvariant();

        // When MD5 is not shown or not required, value is committed immediately
        // When MD5 is shown and required, MD5 validation owns IsValueCommitted
        if (!ShowMd5 || !Md5Required)
            IsValueCommitted = true;
        else
        {
            // If MD5 is shown but optional, the call below still runs. A mismatch turns the true
            // set above to false, a match keeps it true, and an empty entry leaves it true.
            IsValueCommitted = false;
            ValidateMd5();
        }

        if (ShowMd5)
            ValidateMd5();
    }

    // ── MD5 ───────────────────────────────────────────────────────────────────

    private void OnMd5TextChanged(object sender, TextChangedEventArgs e)
        => ValidateMd5();

    /// <summary>
    /// Decides in order: no hash clears both labels and leaves IsValueCommitted alone; an empty
    /// entry clears the labels; otherwise the hashes are compared.
    /// </summary>
    private void ValidateMd5()
    {
        if (_actualMd5 is null)
        {
            _md5ErrorLabel.IsVisible = false;
            _md5ValidLabel.IsVisible = false;
            return;
        }

        // The typed value is trimmed, lower-cased and stripped of dashes, so " AB-CD-EF " becomes
        // "abcdef" before the comparison.
        var expected = _md5Entry.Text?.Trim().ToLowerInvariant().Replace("-", "") ?? string.Empty;

        if (string.IsNullOrEmpty(expected))
        {
            _md5ErrorLabel.IsVisible = false;
            _md5ValidLabel.IsVisible = false;
            // An empty entry withdraws commitment only when MD5 is required; for an optional
            // check, the earlier value stands.
            if (Md5Required)
                IsValueCommitted = false;
            return;
        }

        // Plain string equality works because both sides are lower-case hex without separators.
        if (_actualMd5 != expected)
        {
            _md5ErrorLabel.Text = $"MD5 mismatch.\nExpected: {expected}\nGot:      {_actualMd5}";
            _md5ErrorLabel.IsVisible = true;
            _md5ValidLabel.IsVisible = false;
            IsValueCommitted = false;
        }
        else
        {
            _md5ErrorLabel.IsVisible = false;
            _md5ValidLabel.IsVisible = true;
            IsValueCommitted = true;
        }
    }

    /// <summary>
    /// Reads the whole file. Any exception, such as a missing or locked file, yields null instead
    /// of propagating.
    /// </summary>
    private static string? ComputeMd5(string filePath)
    {
        try
        {
            using var stream = File.OpenRead(filePath);
            var hash = MD5.HashData(stream);
            // ToHexString returns upper-case, so the result is lowered to match the normalised
            // typed value; the 16-byte hash gives 32 characters.
            return Convert.ToHexString(hash).ToLowerInvariant();
        }
        catch
        {
            return null;
        }
    }



	// ── Spotlight ────────────────────────────────────────────────────────────

private bool _spotlightDisabled = false;

/// <summary>
/// Takes effect only if called before Loaded; it does not undo a registration already made, though
/// Unloaded still unregisters.
/// </summary>
public void DisableSpotlight() => _spotlightDisabled = true;

private void OnSpotlightLoaded(object? sender, EventArgs e)
{
    if (_spotlightDisabled) return;
    SpotlightService.Instance.Register(this);
    SpotlightService.Instance.ActiveControlChanged += OnSpotlightChanged;
    // Applies the current state at once, so a control loaded while already active shows its
    // highlight without waiting for the next change event.
    OnSpotlightChanged(SpotlightService.Instance.Active);
}

private void OnSpotlightUnloaded(object? sender, EventArgs e)
{
    SpotlightService.Instance.Unregister(this);
    SpotlightService.Instance.ActiveControlChanged -= OnSpotlightChanged;
}

private void OnSpotlightChanged(object? active)
{
    // A null active object, or one that is neither this control nor related to it, falls to the
    // plain border.
    if (active != null && (active == this || SpotlightService.IsDescendantOf(active, this)))
    {
        // Uses the application's "Primary" resource when present and a Color; otherwise it uses
        // the fixed fallback colour.
        var primary = Application.Current?.Resources.TryGetValue("Primary", out var val) == true
            ? val as Color ?? Color.FromArgb("#512BD4")
            : Color.FromArgb("#512BD4");

        _rootBorder.Stroke = new SolidColorBrush(primary);
        _rootBorder.StrokeThickness = 1.5;
    }
    else
    {
        // The border stays at thickness 1 but transparent, so toggling the highlight changes the
        // stroke by only half a unit.
        _rootBorder.Stroke = new SolidColorBrush(Colors.Transparent);
        _rootBorder.StrokeThickness = 1;
    }
}


}
