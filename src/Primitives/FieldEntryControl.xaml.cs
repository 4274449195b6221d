/*
 * A labeled text-entry control for a configuration editor that filters input by a data-type
 * string, checks it through a caller-supplied validator, and reports pointer, tap and focus
 * activity to the shared SpotlightService instance. OnTextChanged strips disallowed characters
 * and, in "inline" mode, validates on each change; in "post" mode validation waits for focus loss
 * or CommitAndValidate. Spotlight registration and the ActiveControlChanged subscription start on
 * Loaded and end on Unloaded, so the label's color and weight follow the active control only while
 * it is in the visual tree. The Windows TextBox and root UIElement are reached through
 * HandlerChanged to trim padding, map disabling onto read-only and catch taps.
 */
using System.Linq;
using Ralmefen.Configuration.Editor.Controls.Services;

namespace Ralmefen.Configuration.Editor.Controls.Primitives;

public partial class FieldEntryControl : ContentView
{
    public static readonly BindableProperty LabelTextProperty =
        BindableProperty.Create(nameof(LabelText), typeof(string), typeof(FieldEntryControl), string.Empty, BindingMode.OneWay);

    public static readonly BindableProperty EntryTextProperty =
        BindableProperty.Create(nameof(EntryText), typeof(string), typeof(FieldEntryControl), string.Empty, BindingMode.TwoWay);

    public static readonly BindableProperty PlaceholderProperty =
        BindableProperty.Create(nameof(Placeholder), typeof(string), typeof(FieldEntryControl), string.Empty, BindingMode.OneWay);

    public static readonly BindableProperty DataTypeProperty =
        BindableProperty.Create(nameof(DataType), typeof(string), typeof(FieldEntryControl), "string", BindingMode.OneWay);

    public static readonly BindableProperty ValidationModeProperty =
        BindableProperty.Create(nameof(ValidationMode), typeof(string), typeof(FieldEntryControl), "inline", BindingMode.OneWay);

    /// <summary>
    /// The description is flattened to trimmed plain text; when that text is null or empty the icon
    /// is hidden by opacity, so it keeps its layout slot, and its tooltip is cleared.
    /// </summary>
    public static readonly BindableProperty DescriptionFormattedTextProperty =
        BindableProperty.Create(nameof(DescriptionFormattedText), typeof(FormattedString), typeof(FieldEntryControl),
            propertyChanged: static (b, _, n) =>
            {
                var self = (FieldEntryControl)b;
                var text = ExtractPlainText(n as FormattedString);
                self._infoIcon.Opacity = string.IsNullOrEmpty(text) ? 0d : 1d;
                ToolTipProperties.SetText(self._infoIcon, string.IsNullOrEmpty(text) ? null : text);
            });

    public string? LabelText
    {
        get => (string?)GetValue(LabelTextProperty);
        set => SetValue(LabelTextProperty, value);
    }
    public string? EntryText
    {
        get => (string?)GetValue(EntryTextProperty);
        set => SetValue(EntryTextProperty, value);
    }
    public string? Placeholder
    {
        get => (string?)GetValue(PlaceholderProperty);
        set => SetValue(PlaceholderProperty, value);
    }
    public string? DataType
    {
        get => (string?)GetValue(DataTypeProperty);
        set => SetValue(DataTypeProperty, value);
    }
    public string? ValidationMode
    {
        get => (string?)GetValue(ValidationModeProperty);
        set => SetValue(ValidationModeProperty, value);
    }
    public FormattedString? DescriptionFormattedText
    {
        get => (FormattedString?)GetValue(DescriptionFormattedTextProperty);
        set => SetValue(DescriptionFormattedTextProperty, value);
    }
    /// <summary>
    /// Returns null when the text is valid and an error message otherwise; while it is null,
    /// ShowValidation hides any error.
    /// </summary>
    public Func<string, string?>? Validator { get; set; }

    public void SetRequired(bool required)
    {
        _requiredMark.Opacity = required ? 1 : 0;
    }

    /// <summary>Distance from the content border's left edge to the CONTENT area's left edge
    /// (accounting for border padding).</summary>
    public double InputColumnOffset
    {
        get
        {
            // The label grid has no positive width until layout has run, so 0 is returned then;
            // for example, a padding of 12 and a label width of 140 give 12 + 140 + 8 = 160.
            if (_labelGrid.Width <= 0) return 0;
            return _rootBorder.Padding.Left + _labelGrid.Width + 8;
        }
    }

    /// <summary>
    /// Both properties read the error label's visibility, so they reflect errors set by the
    /// Validator and by SetExternalError alike.
    /// </summary>
    public bool HasValidationError => ErrorLabel.IsVisible;
    public string? ValidationErrorMessage => ErrorLabel.IsVisible ? ErrorLabel.Text : null;

    /// <summary>Set the label column's fixed width. -1 resets to auto.</summary>
    public void SetLabelColumnWidth(double w) => _labelText.WidthRequest = w;

    /// <summary>Natural width of the label text at its current font size, measured in bold.</summary>
    public double NaturalLabelWidth
    {
        get
        {
            // The spotlight toggles the label between bold and normal, so it is measured in bold
            // to get the widest width it can take, and its current attributes are restored
            // afterward.
            var savedAttrs = _labelText.FontAttributes;
            _labelText.FontAttributes = FontAttributes.Bold;
            var natural = _labelText.Measure(double.PositiveInfinity, double.PositiveInfinity).Width;
            _labelText.FontAttributes = savedAttrs;
            return natural;
        }
    }

    /// <summary>Mark this control as one whose entry needs a wider minimum width.</summary>
    public void SetWideEntryMode()
    {
        TheEntry.MinimumWidthRequest = 300;
    }

    public FieldEntryControl()
    {
        InitializeComponent();

        // PointerGestureRecognizer fires even over child Label elements
        var pointerGesture = new PointerGestureRecognizer();
        pointerGesture.PointerEntered += (_, _) => SpotlightService.Instance.SetActive(this);
        pointerGesture.PointerExited += (_, _) => SpotlightService.Instance.ClearActive(this);
        GestureRecognizers.Add(pointerGesture);

        // Remembers which native view already has the tap handler, so a HandlerChanged that keeps
        // the same platform view does not add it a second time.
        object? nativeRootTapWired = null;
        _rootBorder.HandlerChanged += (_, _) =>
        {
            if (nativeRootTapWired == _rootBorder.Handler?.PlatformView)
                return;
            if (_rootBorder.Handler?.PlatformView is not Microsoft.UI.Xaml.UIElement uiElement)
                return;

            // handledEventsToo is set so taps that a child such as the TextBox has already handled
            // still reach the spotlight service.
            uiElement.AddHandler(
                Microsoft.UI.Xaml.UIElement.TappedEvent,
                new Microsoft.UI.Xaml.Input.TappedEventHandler((_, _) =>
                {
                    SpotlightService.Instance.NotifyControlTap(this);
                    SpotlightService.Instance.ClearSearchLockOnBackgroundTap();
                }),
                handledEventsToo: true);
            nativeRootTapWired = uiElement;
        };

        // Focus the entry when the label line is clicked
        var tapGesture = new TapGestureRecognizer();
        tapGesture.Tapped += (_, _) => TheEntry.Focus();
        _labelGrid.GestureRecognizers.Add(tapGesture);

        TheEntry.HandlerChanged += (_, _) =>
        {
            if (TheEntry.Handler?.PlatformView is Microsoft.UI.Xaml.Controls.TextBox tb)
            {
                // Clearing MinHeight and setting small vertical padding lets the native TextBox
                // shrink to a compact row height.
                tb.MinHeight = 0;
                tb.Padding = new Microsoft.UI.Xaml.Thickness(8, 2, 8, 2);
                SyncNativeReadOnly(IsEnabled, tb);
            }
        };

        // Only IsEnabled changes matter; the value is captured now and applied on the main thread,
        // and the call is skipped if the native TextBox does not exist yet.
        PropertyChanged += (_, e) =>
        {
            if (e.PropertyName != nameof(IsEnabled))
                return;
            var enabled = IsEnabled;
            MainThread.BeginInvokeOnMainThread(() =>
            {
                if (TheEntry.Handler?.PlatformView is Microsoft.UI.Xaml.Controls.TextBox tb)
                    SyncNativeReadOnly(enabled, tb);
            });
        };

        // Tooltip on info icon
        _infoIcon.HandlerChanged += (_, _) =>
        {
            // Reapplies the tooltip whenever the icon gets a new native view, so a description set
            // earlier is not lost.
            var tip = ExtractPlainText(DescriptionFormattedText);
            if (!string.IsNullOrEmpty(tip))
                ToolTipProperties.SetText(_infoIcon, tip);
        };

        // Position error label under the input line (starts after label column + spacing)
        _labelGrid.SizeChanged += (_, _) => ApplyErrorLabelMargin();
        // Runs on Loaded as well as on SizeChanged, so the margin is set even if the label width
        // does not change after loading.
        Loaded += (_, _) => ApplyErrorLabelMargin();

        // Re-sync text after Loaded in case the entry's text was overwritten
        Loaded += (_, _) =>
        {
            // Copies the bound EntryText back into the entry only when the two differ.
            if (TheEntry.Text != EntryText)
                TheEntry.Text = EntryText;
        };

        Loaded += OnSpotlightLoaded;
        Unloaded += OnSpotlightUnloaded;
    }

    /// <summary>
    /// For example, spans "Port " and "number " give "Port number"; a span with null text adds
    /// nothing.
    /// </summary>
    static string? ExtractPlainText(FormattedString? fs)
        => fs is null ? null : string.Concat(fs.Spans.Select(s => s.Text ?? string.Empty)).Trim();

    /// <summary>Programmatically give this control's entry keyboard focus.</summary>
    public void FocusEntry() => TheEntry.Focus();

    /// <summary>Force-commit the entry (dropping focus if needed) and run validation.</summary>
    public void CommitAndValidate()
    {
        if (TheEntry.IsFocused) TheEntry.Unfocus();
        // Unfocusing first lets a pending edit commit; validation then runs on the bound
        // EntryText, not on the entry's displayed text.
        ShowValidation(EntryText!);
    }

    void OnSpotlightLoaded(object? sender, EventArgs e)
    {
        SpotlightService.Instance.Register(this);
        SpotlightService.Instance.ActiveControlChanged += OnSpotlightChanged;
        // Applies the current spotlight state at once instead of waiting for the next change
        // event.
        OnSpotlightChanged(SpotlightService.Instance.Active);
    }

    void OnSpotlightUnloaded(object? sender, EventArgs e)
    {
        SpotlightService.Instance.Unregister(this);
        SpotlightService.Instance.ActiveControlChanged -= OnSpotlightChanged;
    }

    // No border highlight. The field label takes the spotlight color when this control
    // (or any of its descendants) is the spotlighted one; otherwise white in dark themes
    // or black in light themes.
    void OnSpotlightChanged(object? active)
    {
        // A control counts as active when the spotlighted object is this control itself or one of
        // its descendants; a null active object never counts.
        var isActive = active is not null &&
            (ReferenceEquals(active, this) || SpotlightService.IsDescendantOf(active, this));
        var isDark = Application.Current?.RequestedTheme == AppTheme.Dark;
        _labelText.TextColor = isActive
            ? SpotlightColors.Current
            : isDark ? Colors.White : Colors.Black;
        // Active field's label goes bold so the cue appears even when unfocused.
        _labelText.FontAttributes = isActive ? FontAttributes.Bold : FontAttributes.None;
        _labelText.Shadow = null;
        _rootBorder.Stroke = new SolidColorBrush(Colors.Transparent);
    }

    void OnTextChanged(object? sender, TextChangedEventArgs e)
    {
        var newText = e.NewTextValue ?? string.Empty;
        // When filtering removed characters, the filtered text is written back and this pass stops
        // without validating; the text change raised by that assignment then carries the clean
        // text.
        var filtered = FilterInput(newText, DataType!);
        if (filtered != newText)
        {
            TheEntry.Text = filtered;
            return;
        }
        if (ValidationMode == "inline") ShowValidation(newText);
    }

    // Set edit lock when keyboard focus enters; the search lock is left untouched here.
    void OnEntryFocused(object? sender, FocusEventArgs e) =>
        SpotlightService.Instance.SetEditLock(this);

    void OnUnfocused(object? sender, FocusEventArgs e)
    {
        // In "post" mode this is where validation happens, using the committed EntryText.
        if (ValidationMode == "post")
            ShowValidation(EntryText!);
        // Once focus leaves, the locks have no purpose — drop them.
        SpotlightService.Instance.ClearSearchLock(this);
        SpotlightService.Instance.ClearEditLock(this);
    }

    public void SetExternalError(string? message)
    {
        ErrorLabel.Text = message ?? string.Empty;
        // A null message hides the label; an empty string still shows it with no text.
        ErrorLabel.IsVisible = message is not null;
    }

    void ShowValidation(string text)
    {
        // With no validator any earlier error is hidden, but the label's text is left as it was.
        if (Validator is null) { ErrorLabel.IsVisible = false; return; }
        var error = Validator(text);
        ErrorLabel.Text = error ?? string.Empty;
        ErrorLabel.IsVisible = error is not null;
    }

    void ApplyErrorLabelMargin()
    {
        if (_labelGrid.Width > 0)
            ErrorLabel.Margin = new Thickness(_labelGrid.Width + 8, 0, 0, 0);
    }

    static void SyncNativeReadOnly(bool mauiEnabled, Microsoft.UI.Xaml.Controls.TextBox tb)
    {
        // A disabled MAUI entry becomes a read-only native TextBox that stays enabled, so its text
        // is still selectable.
        tb.IsReadOnly = !mauiEnabled;
        // Keep the native control enabled so Loaded / theme handlers still run when MAUI disables the Entry.
        if (!mauiEnabled)
            tb.IsEnabled = true;
    }

    /// <summary>
    /// "int" keeps only digits, so "a1-2" gives "12"; "double" keeps digits and the first dot, so
    /// "1.2.3x" gives "1.23", and minus signs are dropped in both; any other type returns the text
    /// unchanged.
    /// </summary>
    internal static string FilterInput(string text, string dataType)
    {
        if (dataType == "int")
            return new string(text.Where(char.IsDigit).ToArray());
        if (dataType == "double")
        {
            var sb = new System.Text.StringBuilder();
            bool hasDot = false;
            foreach (var c in text)
            {
                if (char.IsDigit(c)) sb.Append(c);
                else if (c == '.' && !hasDot) { hasDot = true; sb.Append(c); }
            }
            return sb.ToString();
        }
        return text;
    }
}
