/*
 * Lets the user pick an image as a local file or as an http/https URL, shows a preview, and writes
 * it to the two-way Value property only once the user accepts it. Each change to the entry text
 * goes through UpdatePreview, which shows the file or starts a cancellable download. Only a
 * visible preview enables the accept checkbox. Checking the box or calling TryAcceptPending sets
 * _isCommitted and copies the entry text into Value. The _suppress* flags wrap every write made in
 * code to Value, the entry, the mode picker or the checkbox, so the matching change handler skips
 * it. The constructor also sizes the native WinUI controls and wires focus, pointer and tap events
 * to SpotlightService, whose active control sets the colours in OnSpotlightChanged.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Threading;
using System.Threading.Tasks;
using Ralmefen.Configuration.Editor.Controls.Services;
using Microsoft.Maui.ApplicationModel;
using Microsoft.Maui.Controls;
using Microsoft.Maui.Devices;
using Microsoft.Maui.Graphics;
using Microsoft.Maui.Storage;

namespace Ralmefen.Configuration.Editor.Controls.Primitives;

public partial class ImageProviderControl : ContentView
{
    /// <summary>
    /// True when the picker is on "URL" (index 1). It hides the browse button and makes the entry
    /// editable.
    /// </summary>
    private bool _isUrlMode;
    /// <summary>
    /// Set while _valueEntry.Text is written in code, so OnValueEntryChanged neither withdraws the
    /// commit nor clears Value.
    /// </summary>
    private bool _suppressEntryChanged;
    /// <summary>
    /// Source for the URL download in progress. UpdatePreview cancels it before each new preview,
    /// so a late response for an older URL cannot replace a newer preview.
    /// </summary>
    private CancellationTokenSource? _urlLoadCts;
    /// <summary>
    /// Set while SelectedIndex is changed in code, so OnModeChanged does not wipe the entry and
    /// Value.
    /// </summary>
    private bool _suppressModeChanged;
    /// <summary>
    /// Set while the checkbox is changed in code, so OnEnabledChanged neither accepts nor reverts.
    /// </summary>
    private bool _suppressCheckboxChanged;
    /// <summary>
    /// Set while Value is written internally, so OnValuePropertyChanged neither rewrites the entry
    /// nor starts another preview.
    /// </summary>
    private bool _suppressValueChanged;
    /// <summary>
    /// True between the native DropDownOpened and DropDownClosed events. While it is set, the
    /// picker's Unfocused handler keeps the locks.
    /// </summary>
    private bool _modePickerDropdownOpen;
    /// <summary>
    /// True while the placeholder shows an error. OnEnabledChanged reuses that message, and
    /// OnSpotlightChanged keeps it red.
    /// </summary>
    private bool _placeholderIsError;
    /// <summary>
    /// True once the entry's image is in Value. While set, HasPendingImage is false, editing the
    /// entry withdraws the commit, and a failed preview clears Value through
    /// InvalidateCommittedImage.
    /// </summary>
    private bool _isCommitted;
    /// <summary>
    /// Path of the last file Browse copied into ImageBasePath. DeletePendingCopy removes a file
    /// only when the entry still holds exactly this path.
    /// </summary>
    private string? _pendingCopyPath;

    public static readonly BindableProperty LabelTextProperty =
        BindableProperty.Create(nameof(LabelText), typeof(string), typeof(ImageProviderControl),
            string.Empty, BindingMode.OneWay);

    /// <summary>
    /// Outside writes go through OnValuePropertyChanged, which treats a non-empty value as already
    /// accepted and mirrors it into the entry. Internal writes set _suppressValueChanged to skip
    /// that.
    /// </summary>
    public static readonly BindableProperty ValueProperty =
        BindableProperty.Create(nameof(Value), typeof(string), typeof(ImageProviderControl),
            string.Empty, BindingMode.TwoWay, propertyChanged: OnValuePropertyChanged);

    /// <summary>
    /// Outside changes reach the checkbox only while nothing is committed; see
    /// OnIsFeatureEnabledPropertyChanged.
    /// </summary>
    public static readonly BindableProperty IsFeatureEnabledProperty =
        BindableProperty.Create(nameof(IsFeatureEnabled), typeof(bool), typeof(ImageProviderControl),
            false, BindingMode.TwoWay, propertyChanged: OnIsFeatureEnabledPropertyChanged);

    // Key for this instance in ImageDictionary (e.g. "logo.home", "office.logo",
    // "background.login").
    public static readonly BindableProperty ImageKeyProperty =
        BindableProperty.Create(nameof(ImageKey), typeof(string), typeof(ImageProviderControl),
            string.Empty, BindingMode.OneWay);

    /// <summary>
    /// The callback shows the info icon (opacity 1) with a plain-text tooltip when the spans join
    /// to non-empty text. Otherwise it hides the icon and clears the tooltip.
    /// </summary>
    public static readonly BindableProperty DescriptionFormattedTextProperty =
        BindableProperty.Create(nameof(DescriptionFormattedText), typeof(FormattedString), typeof(ImageProviderControl),
            null, BindingMode.OneWay, propertyChanged: static (b, _, n) =>
        {
            var ctl = (ImageProviderControl)b;
            var text = ExtractPlainText(n as FormattedString);
            ctl._infoIcon.Opacity = string.IsNullOrEmpty(text) ? 0 : 1;
            ToolTipProperties.SetText(ctl._infoIcon, string.IsNullOrEmpty(text) ? null : text);
        });

    public string LabelText
    {
        get => (string)GetValue(LabelTextProperty);
        set => SetValue(LabelTextProperty, value);
    }

    public string Value
    {
        get => (string)GetValue(ValueProperty);
        set => SetValue(ValueProperty, value);
    }

    public bool IsFeatureEnabled
    {
        get => (bool)GetValue(IsFeatureEnabledProperty);
        set => SetValue(IsFeatureEnabledProperty, value);
    }

    public string ImageKey
    {
        get => (string)GetValue(ImageKeyProperty);
        set => SetValue(ImageKeyProperty, value);
    }

    public FormattedString? DescriptionFormattedText
    {
        get => (FormattedString?)GetValue(DescriptionFormattedTextProperty);
        set => SetValue(DescriptionFormattedTextProperty, value);
    }

    // Focuses the text entry control (TextBox on Windows).
    public void FocusEntry() => _valueEntry.Focus();

    // Hides all action buttons (Browse, Clear, mode picker).
    public void HideActionButtons()
    {
        _browseButton.IsVisible = false;
        _clearButton.IsVisible = false;
        _modePicker.IsVisible = false;
    }

    /// <summary>
    /// Falls back when there is no application, the key is missing, or the resource is not a Color.
    /// </summary>
    private static Color Res(string key, Color fallback) =>
        Application.Current?.Resources.TryGetValue(key, out var v) == true && v is Color c ? c : fallback;

    /// <summary>
    /// Joins all span texts, treating null text as empty, and trims the result. A null
    /// FormattedString gives null, so callers treat null and whitespace-only descriptions alike.
    /// </summary>
    private static string? ExtractPlainText(FormattedString? fs) =>
        fs is null ? null : string.Concat(fs.Spans.Select(s => s.Text ?? string.Empty)).Trim();

    /// <summary>
    /// Opacity rather than IsVisible, so the mark keeps its place in the layout whether shown or
    /// not.
    /// </summary>
    public void SetRequired(bool required) => _requiredMark.Opacity = required ? 1 : 0;

    // Returns the number of pixels from the control's left edge to where the
    // input column begins. Zero until the first layout pass measures
    // the label column.
    public double InputColumnOffset => _labelGrid.Width > 0
        ? _rootBorder.Padding.Left + _labelGrid.Width + 8
        : 0;

    /// <summary>
    /// Only the label text's requested width is set; InputColumnOffset follows once the label grid
    /// is measured again.
    /// </summary>
    public void SetLabelColumnWidth(double w) => _labelText.WidthRequest = w;

    // Natural single-line width of the label text (bold).
    public double NaturalLabelWidth
    {
        get
        {
            // Measures in bold because OnSpotlightChanged draws a spotlit label bold, so the width
            // covers the wider state. Infinite constraints give the unwrapped width, and the
            // original attributes are restored before returning.
            var saved = _labelText.FontAttributes;
            _labelText.FontAttributes = FontAttributes.Bold;
            var size = _labelText.Measure(double.PositiveInfinity, double.PositiveInfinity);
            _labelText.FontAttributes = saved;
            return size.Width;
        }
    }

    // Base folder that relative file:/// values are resolved against and
    // browsed files are copied into.
    public string ImageBasePath { get; set; }

    // True when the picker has a new image (in local or URL mode) that hasn't
    // been committed yet.
    public bool HasPendingImage
    {
        get
        {
            // After acceptance nothing is pending, even though the entry still holds the text.
            if (_isCommitted)
                return false;
            // Any non-empty entry text counts, whether or not its preview loaded.
            return !string.IsNullOrEmpty(_valueEntry?.Text);
        }
    }

    // Raised whenever HasPendingImage may have changed.
    public event Action? PendingImageChanged;

    /// <summary>
    /// Raised on mode change, entry edit, accept, uncheck and clear.
    /// </summary>
    private void NotifyPendingChanged() => PendingImageChanged?.Invoke();

    // True when the preview Image is currently visible
    public bool IsPreviewValid => _previewImage?.IsVisible == true;

    /// <summary>
    /// Commits the entry text the same way checking the box does. Returns true if already
    /// committed. Returns false, changing nothing, when no preview is visible, so a missing file or
    /// a failed URL cannot be accepted.
    /// </summary>
    public bool TryAcceptPending()
    {
        if (_isCommitted)
            return true; // already committed, nothing to do

        if (!IsPreviewValid)
            return false;

        // _isCommitted is set before IsFeatureEnabled, so that property's callback returns early
        // and SetCheckboxLockedOn alone sets the box.
        _isCommitted = true;
        IsFeatureEnabled = true;
        var current = _valueEntry.Text ?? string.Empty;
        // Without suppression, OnValuePropertyChanged would rewrite the entry and call
        // UpdatePreview again, which for a URL restarts the download.
        _suppressValueChanged = true;
        Value = current;
        _suppressValueChanged = false;
        SetCheckboxLockedOn();
        NotifyPendingChanged();
        return true;
    }

    public ImageProviderControl()
    {
        InitializeComponent();
        // The box stays unchecked and disabled until a preview loads and SetCheckboxEnabled runs.
        _enabledCheckbox.IsChecked = false;
        _enabledCheckbox.IsEnabled = false;

        // HandlerChanged fires when the native element updates.
        // Once an element is wired we must not wire it again or handlers double-fire.
        object? nativeRootTapWired = null;
        _rootBorder.HandlerChanged += (_, _) =>
        {
            if (nativeRootTapWired == _rootBorder.Handler?.PlatformView) return;
            if (_rootBorder.Handler?.PlatformView is Microsoft.UI.Xaml.UIElement el)
            {
                // handledEventsToo lets the spotlight service see taps even when an inner native
                // control has already marked Tapped as handled.
                el.AddHandler(
                    Microsoft.UI.Xaml.UIElement.TappedEvent,
                    new Microsoft.UI.Xaml.Input.TappedEventHandler((_, _) =>
                    {
                        SpotlightService.Instance.NotifyControlTap(this);
                        SpotlightService.Instance.ClearSearchLockOnBackgroundTap();
                    }),
                    handledEventsToo: true);
                // Hovering over the control makes it the active spotlight; leaving clears that
                // again.
                el.PointerEntered += (_, _) => SpotlightService.Instance.SetActive(this);
                el.PointerExited += (_, _) => SpotlightService.Instance.ClearActive(this);
                nativeRootTapWired = el;
            }
        };

        // Tapping anywhere in the label area moves focus to the entry.
        var focusTap = new TapGestureRecognizer();
        focusTap.Tapped += (_, _) => _valueEntry.Focus();
        _labelGrid.GestureRecognizers.Add(focusTap);

        // Sets the tooltip again whenever the icon gets a new handler, so a description set
        // earlier still applies. An empty description leaves the tooltip untouched here.
        _infoIcon.HandlerChanged += (_, _) =>
        {
            var text = ExtractPlainText(DescriptionFormattedText);
            if (!string.IsNullOrEmpty(text))
                ToolTipProperties.SetText(_infoIcon, text);
        };

        // Compacts the native TextBox so it fits the 32px input row.
        _valueEntry.HandlerChanged += (_, _) =>
        {
            if (_valueEntry.Handler?.PlatformView is Microsoft.UI.Xaml.Controls.TextBox entryTb)
            {
                entryTb.MinHeight = 0;
                entryTb.Padding = new Microsoft.UI.Xaml.Thickness(8, 2, 8, 2);
            }
        };

        // MinHeight is zeroed first so the native default minimum cannot override the fixed
        // 32-pixel height.
        _browseButton.HandlerChanged += (_, _) =>
        {
            if (_browseButton.Handler?.PlatformView is Microsoft.UI.Xaml.Controls.Button native)
            {
                native.MinHeight = 0;
                native.Height = 32;
            }
        };

        // Same sizing as the browse button.
        _clearButton.HandlerChanged += (_, _) =>
        {
            if (_clearButton.Handler?.PlatformView is Microsoft.UI.Xaml.Controls.Button native)
            {
                native.MinHeight = 0;
                native.Height = 32;
            }
        };

        // Focusing any input sets the edit lock. Losing focus clears both the search and edit
        // locks.
        _modePicker.Focused += (_, _) => SpotlightService.Instance.SetEditLock(this);
        _modePicker.Unfocused += (_, _) =>
        {
            // Losing focus while the dropdown is open is ignored. DropDownClosed checks focus
            // again and clears the locks then.
            if (_modePickerDropdownOpen)
                return;
            SpotlightService.Instance.ClearSearchLock(this);
            SpotlightService.Instance.ClearEditLock(this);
        };

        _modePicker.HandlerChanged += (_, _) =>
        {
            if (_modePicker.Handler?.PlatformView is not Microsoft.UI.Xaml.Controls.ComboBox cb)
                return;
            // DropDownOpened/Closed are native ComboBox events, so they are
            // wired directly on the platform view.
            cb.DropDownOpened += (_, _) => _modePickerDropdownOpen = true;
            cb.DropDownClosed += (_, _) =>
            {
                _modePickerDropdownOpen = false;
                // Unfocused fires before DropDownClosed on WinUI when the user
                // picks an item or presses Escape, so re-check whether the
                // picker is still focused after the dropdown has actually
                // closed before treating focus as lost.
                MainThread.BeginInvokeOnMainThread(() =>
                {
                    if (!_modePicker.IsFocused)
                    {
                        SpotlightService.Instance.ClearSearchLock(this);
                        SpotlightService.Instance.ClearEditLock(this);
                    }
                });
            };
        };
        // Same lock pairing for the entry, checkbox and both buttons. Here Unfocused always clears
        // the locks, because these have no dropdown.
        _valueEntry.Focused += (_, _) => SpotlightService.Instance.SetEditLock(this);
        _valueEntry.Unfocused += (_, _) =>
        {
            SpotlightService.Instance.ClearSearchLock(this);
            SpotlightService.Instance.ClearEditLock(this);
        };
        _enabledCheckbox.Focused += (_, _) => SpotlightService.Instance.SetEditLock(this);
        _enabledCheckbox.Unfocused += (_, _) =>
        {
            SpotlightService.Instance.ClearSearchLock(this);
            SpotlightService.Instance.ClearEditLock(this);
        };
        _browseButton.Focused += (_, _) => SpotlightService.Instance.SetEditLock(this);
        _browseButton.Unfocused += (_, _) =>
        {
            SpotlightService.Instance.ClearSearchLock(this);
            SpotlightService.Instance.ClearEditLock(this);
        };
        _clearButton.Focused += (_, _) => SpotlightService.Instance.SetEditLock(this);
        _clearButton.Unfocused += (_, _) =>
        {
            SpotlightService.Instance.ClearSearchLock(this);
            SpotlightService.Instance.ClearEditLock(this);
        };

        // Both Loaded handlers run on every load, in this order. OnLoaded returns early after the
        // first time, while spotlight registration repeats and is undone on Unloaded.
        Loaded += OnLoaded;
        Loaded += OnSpotlightLoaded;
        Unloaded += OnSpotlightUnloaded;
        // OnSpotlightChanged greys the buttons when the control is disabled, so any change to
        // IsEnabled reapplies the colours.
        PropertyChanged += (_, e) =>
        {
            if (e.PropertyName == nameof(IsEnabled))
                OnSpotlightChanged(SpotlightService.Instance.Active);
        };
    }

    /// <summary>
    /// One client shared by every instance; requests give up after 10 seconds.
    /// </summary>
    private static readonly System.Net.Http.HttpClient _http = new()
    {
        Timeout = TimeSpan.FromSeconds(10),
    };

    // Reveals the hidden Accept Image checkbox row below the preview.
    public void ShowEnabledCheckbox() => _enabledRow.IsVisible = true;

    /// <summary>
    /// Handles Value set from outside: it treats a non-empty value as committed, aligns the mode
    /// with the value's scheme, shows the value in the entry and refreshes the preview.
    /// </summary>
    private static void OnValuePropertyChanged(BindableObject bindable, object oldValue, object newValue)
    {
        var ctl = (ImageProviderControl)bindable;
        // Internal writes stop here, so the entry and preview keep what the internal code set.
        if (ctl._suppressValueChanged)
            return;

        var val = (string)newValue;
        // An empty Value leaves the entry text and _isCommitted as they are; only the preview goes
        // back to "No image".
        if (!string.IsNullOrEmpty(val))
        {
            // Any non-empty value from outside counts as already accepted, so the preview locks
            // the checkbox on.
            ctl._isCommitted = true;
            bool isUrl = val.StartsWith("http://", StringComparison.OrdinalIgnoreCase)
                      || val.StartsWith("https://", StringComparison.OrdinalIgnoreCase);
            // The picker changes only when the scheme differs from the current mode.
            // _suppressModeChanged stops OnModeChanged from clearing the entry that is about to be
            // filled.
            if (isUrl != ctl._isUrlMode)
            {
                ctl._isUrlMode = isUrl;
                ctl._suppressModeChanged = true;
                ctl._modePicker.SelectedIndex = isUrl ? 1 : 0;
                ctl._browseButton.IsVisible = !isUrl;
                ctl._valueEntry.Placeholder = isUrl ? "https://..." : "Select a file...";
                ctl._suppressModeChanged = false;
                ctl.UpdateEntryReadOnly();
            }

            // Value may arrive in stored relative form (file:///assets/...); show the
            // absolute path in the TextBox but keep Value (and the dictionary) relative
            var displayVal = val;
            if (val.StartsWith("file:///", StringComparison.OrdinalIgnoreCase)
                && !string.IsNullOrEmpty(ctl.ImageBasePath))
            {
                displayVal = Path.Combine(ctl.ImageBasePath, val["file:///".Length..]);
            }

            // Suppressed so OnValueEntryChanged does not withdraw the commit and empty the Value
            // being set.
            ctl._suppressEntryChanged = true;
            ctl._valueEntry.Text = displayVal;
            ctl._suppressEntryChanged = false;
        }

        ctl.UpdatePreview(val);
    }

    /// <summary>
    /// Mirrors IsFeatureEnabled into the checkbox only while uncommitted; a committed box stays as
    /// SetCheckboxLockedOn left it.
    /// </summary>
    private static void OnIsFeatureEnabledPropertyChanged(BindableObject bindable, object oldValue, object newValue)
    {
        var ctl = (ImageProviderControl)bindable;
        if (ctl._isCommitted) return;

        // Suppressed so OnEnabledChanged neither accepts nor reverts.
        ctl._suppressCheckboxChanged = true;
        ctl._enabledCheckbox.IsChecked = (bool)newValue;
        ctl._suppressCheckboxChanged = false;
    }

    // Deletes the current _valueEntry path if it points to a file we copied
    // into ImageBasePath and was never committed. No-op for URL mode, empty
    // path, or paths outside ImageBasePath.
    private void DeletePendingCopy()
    {
        // A committed copy is kept because Value points at it.
        if (_isCommitted) return;
        var path = _valueEntry.Text;
        // Only the exact path recorded by the last copy is deleted, so a file picked from inside
        // ImageBasePath without copying is never removed.
        if (string.IsNullOrEmpty(path) || string.IsNullOrEmpty(ImageBasePath) || path != _pendingCopyPath)
            return;

        // Trailing separators are trimmed and one is added back. With base "C:\imgs\" the prefix
        // is "C:\imgs\", and "C:\imgsX\a.png" does not match.
        var basePrefix = ImageBasePath.TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar)
                       + Path.DirectorySeparatorChar;
        if (path.StartsWith(basePrefix, StringComparison.OrdinalIgnoreCase))
        {
            // Best effort
            try { File.Delete(path); } catch { /* ignore */ }
        }
    }

    /// <summary>
    /// A mode change made by the user discards the entry, Value and any uncommitted copied file,
    /// and starts over empty.
    /// </summary>
    private void OnModeChanged(object? sender, EventArgs e)
    {
        if (_suppressModeChanged)
            return;

        // Must run before the entry is cleared, because it reads the path from the entry text.
        DeletePendingCopy();

        _isCommitted = false;

        _isUrlMode = _modePicker.SelectedIndex == 1;
        _browseButton.IsVisible = !_isUrlMode;
        _valueEntry.Placeholder = _isUrlMode ? "https://..." : "Select a file...";
        UpdateEntryReadOnly();

        // Suppressed so OnValueEntryChanged does not repeat the uncommit steps already done here.
        _suppressEntryChanged = true;
        _valueEntry.Text = string.Empty;
        _suppressEntryChanged = false;

        _suppressValueChanged = true;
        Value = string.Empty;
        _suppressValueChanged = false;

        // Both writes above were suppressed, so the preview and listeners are refreshed here
        // directly.
        UpdatePreview(string.Empty);
        NotifyPendingChanged();
    }

    /// <summary>
    /// Runs for typing in URL mode and for paths set by Browse. It withdraws any commit and
    /// previews the new text.
    /// </summary>
    private void OnValueEntryChanged(object? sender, TextChangedEventArgs e)
    {
        if (_suppressEntryChanged)
            return;

        // Editing a committed image withdraws it. Value stays empty until the new text is
        // accepted.
        if (_isCommitted)
        {
            _isCommitted = false;
            _suppressValueChanged = true;
            Value = string.Empty;   // will be filled when user accepts
            _suppressValueChanged = false;

            // _isCommitted is already false, so this also unchecks the box through the
            // IsFeatureEnabled callback. SetCheckboxOff then disables it as well.
            IsFeatureEnabled = false;
            SetCheckboxOff();
        }

        UpdatePreview(e.NewTextValue ?? string.Empty);
        NotifyPendingChanged();
    }

    private async void OnBrowseClicked(object? sender, EventArgs e)
    {
        var result = await FilePicker.PickAsync(new PickOptions
        {
            PickerTitle = "Select an image file",
            FileTypes = new FilePickerFileType(new Dictionary<DevicePlatform, IEnumerable<string>>
            {
                { DevicePlatform.WinUI, new[] { ".png", ".jpg", ".jpeg", ".bmp", ".gif", ".webp", ".tif", ".tiff" } },
            }),
        });
        // The search lock is set whether the picker returned a file or was cancelled.
        SpotlightService.Instance.SetSearchLock(this);
        if (result is null) return;

        var chosenPath = result.FullPath;

        // Copy the chosen file into ImageBasePath
        if (!string.IsNullOrEmpty(ImageBasePath))
        {
            try
            {
                Directory.CreateDirectory(ImageBasePath);
                // Example: picking "D:\pics\logo.png" when the base already has "logo.png" tries
                // "logo (2).png", then "logo (3).png", until a name is free. If the picked file is
                // the destination itself, the loop stops at once.
                var dest = Path.Combine(ImageBasePath, Path.GetFileName(result.FullPath));
                for (var n = 2; File.Exists(dest) && !string.Equals(result.FullPath, dest, StringComparison.OrdinalIgnoreCase); n++)
                    dest = Path.Combine(ImageBasePath, $"{Path.GetFileNameWithoutExtension(result.FullPath)} ({n}){Path.GetExtension(result.FullPath)}");
                // No copy is made when the file is already in place, and _pendingCopyPath then
                // keeps its earlier value.
                if (!string.Equals(result.FullPath, dest, StringComparison.OrdinalIgnoreCase))
                {
                    File.Copy(result.FullPath, dest);
                    _pendingCopyPath = dest;
                }
                chosenPath = dest;
            }
            catch { /* copy optional */ }
        }

        // Not suppressed: OnValueEntryChanged withdraws any commit and previews the new file.
        _valueEntry.Text = chosenPath;
    }

    private async void OnEnabledChanged(object? sender, CheckedChangedEventArgs e)
    {
        if (_suppressCheckboxChanged)
            return;

        // Box checked: accept, but only when there's a valid image to accept.
        if (e.Value)
        {
            // Only a visible preview can be accepted, so a URL still loading or a missing file
            // cannot.
            var loaded = _previewImage.IsVisible;
            if (!loaded)
            {
                // Unchecks the box again without running this handler's revert branch.
                _suppressCheckboxChanged = true;
                _enabledCheckbox.IsChecked = false;
                _suppressCheckboxChanged = false;

                // Reuses an error shown in the placeholder, such as "File not found". Neutral
                // texts such as "Loading..." fall back to the generic message.
                var msg = _placeholderIsError && !string.IsNullOrEmpty(_placeholderLabel.Text)
                    ? _placeholderLabel.Text
                    : "No image could be loaded.";
                // With no window or page, the box is just unchecked without an alert.
                var win = Application.Current?.Windows.FirstOrDefault();
                if (win?.Page is { } page)
                    await page.DisplayAlertAsync("Cannot Accept Image", msg, "OK");
                return;
            }

            // Here IsFeatureEnabled is set while still uncommitted, so its callback checks the box
            // under suppression first. SetCheckboxLockedOn then disables it.
            IsFeatureEnabled = true;
            var current = _valueEntry.Text ?? string.Empty;
            _isCommitted = true;
            _suppressValueChanged = true;
            Value = current;
            _suppressValueChanged = false;
            SetCheckboxLockedOn();
            NotifyPendingChanged();
        }
        else
        {
            // Box unchecked: revert
            IsFeatureEnabled = false;
            // A committed box is disabled by SetCheckboxLockedOn, so this branch handles an image
            // not yet committed. Value is emptied and the preview is left showing.
            _isCommitted = false;
            _suppressValueChanged = true;
            Value = string.Empty;
            _suppressValueChanged = false;
            NotifyPendingChanged();
        }
    }

    /// <summary>
    /// Deletes any uncommitted copied file while the entry still holds its path, then empties the
    /// entry, Value, checkbox and preview.
    /// </summary>
    private void OnClearClicked(object? sender, EventArgs e)
    {
        DeletePendingCopy();

        _isCommitted = false;

        _suppressEntryChanged = true;
        _valueEntry.Text = string.Empty;
        _suppressEntryChanged = false;

        _suppressValueChanged = true;
        Value = string.Empty;
        _suppressValueChanged = false;

        // With _isCommitted already false, the IsFeatureEnabled callback also unchecks the box.
        IsFeatureEnabled = false;
        SetCheckboxOff();
        UpdatePreview(string.Empty);
        NotifyPendingChanged();
    }

    /// <summary>
    /// In local-file mode the entry is read-only, so paths arrive only through Browse. URL mode
    /// allows typing.
    /// </summary>
    private void UpdateEntryReadOnly() => _valueEntry.IsReadOnly = !_isUrlMode;

    private void SetCheckboxOff()
    {
        _suppressCheckboxChanged = true;
        _enabledCheckbox.IsChecked = false;
        _enabledCheckbox.IsEnabled = false;
        _suppressCheckboxChanged = false;
        // Resets the label to the theme colour, undoing the grey of the locked state.
        _enabledLabel.TextColor = Application.Current?.RequestedTheme == AppTheme.Dark ? Colors.White : Colors.Black;
    }

    /// <summary>
    /// Enables the box without checking it; the user still has to check it to accept.
    /// </summary>
    private void SetCheckboxEnabled()
    {
        _enabledCheckbox.IsEnabled = true;
        _enabledLabel.TextColor = Application.Current?.RequestedTheme == AppTheme.Dark ? Colors.White : Colors.Black;
    }

    // Checked and locked: the current image has been committed.
    private void SetCheckboxLockedOn()
    {
        _suppressCheckboxChanged = true;
        _enabledCheckbox.IsChecked = true;
        _enabledCheckbox.IsEnabled = false;
        _suppressCheckboxChanged = false;
        // Grey marks the locked state. SetCheckboxOff and SetCheckboxEnabled restore the theme
        // colour.
        _enabledLabel.TextColor = Colors.Gray;
    }

    /// <summary>
    /// Runs when a committed file or URL no longer loads. It drops the commit and clears the entry
    /// and bound Value. The error placeholder already shown stays, because the entry write is
    /// suppressed and no new preview runs.
    /// </summary>
    private void InvalidateCommittedImage(string reason)
    {
        _isCommitted = false;
        SetCheckboxOff();
        _suppressEntryChanged = true;
        _valueEntry.Text = string.Empty;
        _suppressEntryChanged = false;
        _suppressValueChanged = true;
        Value = string.Empty;
        _suppressValueChanged = false;
        // The alert is queued, not awaited, so this method returns right after the state is reset.
        MainThread.BeginInvokeOnMainThread(async () =>
        {
            var win = Application.Current?.Windows.FirstOrDefault();
            if (win?.Page is { } page)
                await page.DisplayAlertAsync("Image No Longer Available", reason, "OK");
        });
    }

    // Theme-agnostic error colour, taken from the ValidationErrorRed resource
    // when present.
    private static Color PreviewErrorColor =>
        Application.Current?.Resources.TryGetValue("ValidationErrorRed", out var v) == true && v is Color c
            ? c
            : Color.FromArgb("#D32F2F");

    /// <summary>
    /// Hiding the image and clearing its source makes IsPreviewValid false, so nothing can be
    /// accepted.
    /// </summary>
    private void ShowPlaceholderNeutral(string message = "No image")
    {
        _placeholderIsError = false;
        _placeholderLabel.Text = message;
        _placeholderLabel.TextColor = Colors.Gray;
        _placeholderLabel.IsVisible = true;
        _previewImage.IsVisible = false;
        _previewImage.Source = null;
    }

    /// <summary>
    /// Same as the neutral placeholder, but flagged as an error and coloured red, so
    /// OnEnabledChanged can show this message.
    /// </summary>
    private void ShowPlaceholderError(string message)
    {
        _placeholderIsError = true;
        _placeholderLabel.Text = message;
        _placeholderLabel.TextColor = PreviewErrorColor;
        _placeholderLabel.IsVisible = true;
        _previewImage.IsVisible = false;
        _previewImage.Source = null;
    }

    /// <summary>
    /// Chooses the preview path: empty shows a placeholder, text that is not http/https is checked
    /// as a file, and a URL starts a download.
    /// </summary>
    private void UpdatePreview(string val)
    {
        // Cancels first, so a download for an earlier value stops reporting even when the new
        // value is local or empty.
        _urlLoadCts?.Cancel();
        // Whitespace-only text counts as empty.
        if (string.IsNullOrWhiteSpace(val))
        {
            ShowPlaceholderNeutral();
            SetCheckboxOff();
            return;
        }

        if (!val.StartsWith("http://", StringComparison.OrdinalIgnoreCase) &&
            !val.StartsWith("https://", StringComparison.OrdinalIgnoreCase))
        {
            // Local file; resolve relative (file:///) against the per-app base folder
            var resolvedPath = val;
            if (val.StartsWith("file:///", StringComparison.OrdinalIgnoreCase) && !string.IsNullOrEmpty(ImageBasePath))
            {
                resolvedPath = Path.Combine(ImageBasePath, val["file:///".Length..]);
            }

            if (File.Exists(resolvedPath))
            {
                _previewImage.Source = ImageSource.FromFile(resolvedPath);
                _previewImage.IsVisible = true;
                _placeholderLabel.IsVisible = false;
                _placeholderIsError = false;

                // A committed image stays locked; otherwise the user can now accept it.
                if (_isCommitted)
                {
                    SetCheckboxLockedOn();
                }
                else
                {
                    SetCheckboxEnabled();
                }
            }
            else
            {
                ShowPlaceholderError("File not found");
                if (_isCommitted)
                {
                    // A committed file that has vanished is removed from Value, not just flagged.
                    InvalidateCommittedImage("The image file could not be found. The reference has been cleared.");
                }
                else
                {
                    SetCheckboxOff();
                }
            }
            return;
        }

        // The old source was cancelled above and is disposed here. The new one belongs to this URL
        // only.
        _urlLoadCts?.Dispose();
        _urlLoadCts = new CancellationTokenSource();

        // The box stays off and "Loading..." shows until the download finishes.
        SetCheckboxOff();
        ShowPlaceholderNeutral("Loading...");
        // Started without awaiting; the task catches its own errors and posts all results to the
        // main thread.
        _ = LoadUrlImageAsync(val, _urlLoadCts.Token);
    }

    /// <summary>
    /// Downloads a URL and shows it. On HTTP error, a non-image content type or a failed request,
    /// it shows an error and, if committed, clears the commit.
    /// </summary>
    private async Task LoadUrlImageAsync(string url, CancellationToken ct)
    {
        try
        {
            // ResponseHeadersRead lets the status and content type be checked before the body is
            // read. ConfigureAwait(false) lets later code run off the UI thread, so every UI
            // change is posted with BeginInvokeOnMainThread.
            using var response = await _http.GetAsync(url, HttpCompletionOption.ResponseHeadersRead, ct)
                                            .ConfigureAwait(false);

            if (!response.IsSuccessStatusCode)
            {
                MainThread.BeginInvokeOnMainThread(() =>
                {
                    // Checked again on the main thread because a newer UpdatePreview may have
                    // cancelled after this was posted.
                    if (ct.IsCancellationRequested) return;
                    // Example: a 404 response shows "Server returned 404".
                    var msg = $"Server returned {(int)response.StatusCode}";
                    ShowPlaceholderError(msg);
                    if (_isCommitted)
                        InvalidateCommittedImage("The image URL is no longer reachable (" + msg + "). The reference has been cleared.");
                    else
                        SetCheckboxOff();
                });
                return;
            }

            // A missing Content-Type header counts as not an image.
            var mediaType = response.Content.Headers.ContentType?.MediaType ?? string.Empty;
            if (!mediaType.StartsWith("image/", StringComparison.OrdinalIgnoreCase))
            {
                MainThread.BeginInvokeOnMainThread(() =>
                {
                    if (ct.IsCancellationRequested) return;
                    ShowPlaceholderError("URL does not point to an image");
                    if (_isCommitted)
                        InvalidateCommittedImage("The URL no longer points to an image. The reference has been cleared.");
                    else
                        SetCheckboxOff();
                });
                return;
            }

            // The whole body is buffered, so the stream factory below can build a fresh
            // MemoryStream each time the image asks for one.
            var bytes = await response.Content.ReadAsByteArrayAsync(ct).ConfigureAwait(false);
            if (ct.IsCancellationRequested) return;

            MainThread.BeginInvokeOnMainThread(() =>
            {
                if (ct.IsCancellationRequested) return;
                _previewImage.Source = ImageSource.FromStream(() => new MemoryStream(bytes));
                _previewImage.IsVisible = true;
                _placeholderLabel.IsVisible = false;
                _placeholderIsError = false;

                if (_isCommitted)
                {
                    SetCheckboxLockedOn();
                }
                else
                {
                    SetCheckboxEnabled();
                }
            });
        }
        catch (OperationCanceledException) { }
        catch (Exception ex)
        {
            // HttpRequestException gets the reachability message; any other error gets the generic
            // one.
            var msg = ex is HttpRequestException ? "Could not reach URL" : "Could not load image";
            MainThread.BeginInvokeOnMainThread(() =>
            {
                if (ct.IsCancellationRequested) return;
                ShowPlaceholderError(msg);
                if (_isCommitted)
                    InvalidateCommittedImage(msg + ". The reference has been cleared.");
                else
                    SetCheckboxOff();
            });
        }
    }

    /// <summary>
    /// Fills the mode picker once. Later loads find items present and return.
    /// </summary>
    private void OnLoaded(object? sender, EventArgs e)
    {
        if (_modePicker.Items.Count > 0)
            return;

        var currentVal = Value;
        bool isLocalFile = !string.IsNullOrEmpty(currentVal) &&
                           !currentVal.StartsWith("http://", StringComparison.OrdinalIgnoreCase) &&
                           !currentVal.StartsWith("https://", StringComparison.OrdinalIgnoreCase);

        // Suppressed so OnModeChanged does not clear the Value that chose the mode.
        _suppressModeChanged = true;
        _modePicker.Items.Add("Local File");
        _modePicker.Items.Add("URL");
        _modePicker.SelectedIndex = isLocalFile ? 0 : 1;
        _suppressModeChanged = false;

        _isUrlMode = !isLocalFile;
        _browseButton.IsVisible = isLocalFile;
        _valueEntry.Placeholder = isLocalFile ? "Select a file..." : "https://...";
        UpdateEntryReadOnly();
    }

    private void OnSpotlightLoaded(object? sender, EventArgs e)
    {
        // HeightRequest does not reliably reach the native WinUI ComboBox,
        // so set the height explicitly once the native control is ready.
        if (_modePicker.Handler?.PlatformView is Microsoft.UI.Xaml.Controls.ComboBox cb)
        {
            cb.DispatcherQueue.TryEnqueue(
                Microsoft.UI.Dispatching.DispatcherQueuePriority.Low,
                () =>
                {
                    cb.MinHeight = 0;
                    cb.Height = 32;
                });
        }

        // Paired with Unregister and the unsubscription in OnSpotlightUnloaded, so the shared
        // service does not keep calling an unloaded control.
        SpotlightService.Instance.Register(this);
        SpotlightService.Instance.ActiveControlChanged += OnSpotlightChanged;
        // Applies the current spotlight state at once instead of waiting for the next change.
        OnSpotlightChanged(SpotlightService.Instance.Active);
    }

    private void OnSpotlightUnloaded(object? sender, EventArgs e)
    {
        // Cancelling stops any pending download from updating an unloaded control. A later
        // UpdatePreview creates a new source.
        _urlLoadCts?.Cancel();
        _urlLoadCts?.Dispose();
        _urlLoadCts = null;
        SpotlightService.Instance.Unregister(this);
        SpotlightService.Instance.ActiveControlChanged -= OnSpotlightChanged;
    }

    /// <summary>
    /// Applies spotlight colours: the label turns bold in the spotlight colour, and when enabled
    /// the picker, placeholders and preview border follow too.
    /// </summary>
    private void OnSpotlightChanged(object? active)
    {
        // Spotlit when the active element is this control or lies inside it.
        var spotlit = active is not null &&
            (ReferenceEquals(active, this) || SpotlightService.IsDescendantOf(active, this));

        var isDark = Application.Current?.RequestedTheme == AppTheme.Dark;
        var spotlightColor = SpotlightColors.Current;
        var defaultColor = isDark ? Colors.White : Colors.Black;

        _labelText.TextColor = spotlit ? spotlightColor : defaultColor;
        _labelText.FontAttributes = spotlit ? FontAttributes.Bold : FontAttributes.None;
        _labelText.Shadow = null;
        // The outer border stroke is always transparent; the highlight comes from text colours and
        // the preview border.
        _rootBorder.Stroke = new SolidColorBrush(Colors.Transparent);

        // When disabled, both buttons turn grey and the remaining colours are left as they are.
        if (!IsEnabled)
        {
            _browseButton.BackgroundColor = Color.FromArgb("#888888");
            _clearButton.BackgroundColor = Color.FromArgb("#888888");
            return;
        }

        _enabledLabel.TextColor = spotlit ? spotlightColor : defaultColor;

        // The picker's text colour is posted to the main thread rather than set directly.
        MainThread.BeginInvokeOnMainThread(() =>
        {
            _modePicker.TextColor = spotlit ? spotlightColor : defaultColor;
        });

        _valueEntry.PlaceholderColor = spotlit ? spotlightColor : Colors.Gray;
        // When not spotlit, the placeholder keeps red for an error and grey otherwise.
        _placeholderLabel.TextColor = spotlit ? spotlightColor : (_placeholderIsError ? PreviewErrorColor : Colors.Gray);

        _previewBorder.Stroke = spotlit
            ? new SolidColorBrush(spotlightColor)
            : new SolidColorBrush(isDark ? Color.FromArgb("#444444") : Color.FromArgb("#CCCCCC"));

        _browseButton.BackgroundColor = Res("Primary", Color.FromArgb("#512BD4"));
        _clearButton.BackgroundColor = Res("ClearButtonBg", Color.FromArgb("#D32F2F"));
    }
}
