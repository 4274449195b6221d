/*
 * Provides a labelled dropdown whose picker width follows its longest item, with an optional
 * info-icon tooltip, and joins a shared spotlight service that highlights the hovered or focused
 * control. Changes to ItemsSource or SelectedItem call UpdateMeasureLabel. It writes text into a
 * hidden measuring label, and that label's width reaches ApplyPickerWidth either at once or
 * through SizeChanged. The constructor wires WinUI handlers for taps, hover and dropdown
 * open/close, and _dropdownOpen keeps the edit and search locks held while the popup has focus.
 * Loaded registers with the service once, guarded by _isRegistered, and Unloaded unregisters, so
 * the two must stay paired.
 */
namespace Ralmefen.Configuration.Editor.Controls.Primitives;

using Ralmefen.Configuration.Editor.Controls.Services;
using System.Collections;
using System.ComponentModel;
using System.Diagnostics.CodeAnalysis;
using System.Linq;

public partial class LabelPickerControl : ContentView
{
  public static readonly BindableProperty LabelTextProperty = BindableProperty.Create(
    propertyName: "LabelText",
    returnType: typeof(string),
    declaringType: typeof(LabelPickerControl),
    defaultValue: string.Empty,
    defaultBindingMode: BindingMode.OneWay);

  /// <summary>
  /// The width floor is applied before remeasuring, and ApplyPickerWidth later replaces it with the
  /// larger of 120 and the measured text plus padding.
  /// </summary>
  public static readonly BindableProperty ItemsSourceProperty = BindableProperty.Create(
    propertyName: "ItemsSource",
    returnType: typeof(IList),
    declaringType: typeof(LabelPickerControl),
    defaultBindingMode: BindingMode.OneWay,
    propertyChanged: (b, _, _) =>
    {
      LabelPickerControl c = (LabelPickerControl)b;
      // Enforce minimum width so small lists (e.g. Yes/No) don't collapse
      if (c.ThePicker.WidthRequest < MinPickerWidth)
      {
        c.ThePicker.WidthRequest = MinPickerWidth;
      }

      c.UpdateMeasureLabel();
    });

  /// <summary>
  /// Changes remeasure because the selected item's display text is the fallback measure when no
  /// list entry has display text.
  /// </summary>
  public static readonly BindableProperty SelectedItemProperty = BindableProperty.Create(
    propertyName: "SelectedItem",
    returnType: typeof(object),
    declaringType: typeof(LabelPickerControl),
    defaultBindingMode: BindingMode.TwoWay,
    propertyChanged: (b, _, _) => ((LabelPickerControl)b).UpdateMeasureLabel());

  /// <summary>
  /// Text that is null, empty or only whitespace hides the icon through opacity 0, so it keeps its
  /// layout slot, and clears the tooltip with null.
  /// </summary>
  public static readonly BindableProperty DescriptionFormattedTextProperty =
    BindableProperty.Create("DescriptionFormattedText", typeof(FormattedString), typeof(LabelPickerControl),
      defaultBindingMode: BindingMode.OneWay,
      propertyChanged: (b, _, n) =>
      {
        LabelPickerControl self = (LabelPickerControl)b;
        string text = ExtractPlainText(n as FormattedString);
        self._infoIcon.Opacity = string.IsNullOrEmpty(text) ? 0 : 1;
        ToolTipProperties.SetText(self._infoIcon, string.IsNullOrEmpty(text) ? null : text);
      });

  public string LabelText
  {
    get => (string)GetValue(LabelTextProperty);
    set => SetValue(LabelTextProperty, value);
  }

  public IList ItemsSource
  {
    get => (IList)GetValue(ItemsSourceProperty);
    set => SetValue(ItemsSourceProperty, value);
  }

  public object SelectedItem
  {
    get => GetValue(SelectedItemProperty);
    set => SetValue(SelectedItemProperty, value);
  }

  public FormattedString DescriptionFormattedText
  {
    get => (FormattedString)GetValue(DescriptionFormattedTextProperty);
    set => SetValue(DescriptionFormattedTextProperty, value);
  }

  /// <summary>
  /// Set and cleared only by the native ComboBox DropDownOpened/DropDownClosed events; read by the
  /// Unfocused handler.
  /// </summary>
  private bool _dropdownOpen;
  private const double MinPickerWidth = 120;
  // Extra padding relative to MinPickerWidth: 8px item left padding + 20px dropdown arrow + 24px safety margin + 8px left breathing room
  private const double ArrowPadding = 52;

  public void FocusPicker() => ThePicker.Focus();

  public void SetRequired(bool required) =>
    _requiredMark.Opacity = required ? 1.0 : 0.0;

  /// <summary>
  /// Returns 0 until the label grid has been laid out; otherwise, for example, padding 10 and label
  /// width 100 give 10 + 100 + 8 = 118.
  /// </summary>
  public double InputColumnOffset =>
    _labelGrid.Width > 0
      ? _rootBorder.Padding.Left + _labelGrid.Width + 8
      : 0;

  public void SetLabelColumnWidth(double w) => _labelText.WidthRequest = w;

  /// <summary>
  /// Measures in bold because OnSpotlightChanged bolds the label when spotlit, so the reported
  /// width fits the highlighted state; the original attributes are restored before returning.
  /// </summary>
  public double NaturalLabelWidth
  {
    get
    {
      FontAttributes orig = _labelText.FontAttributes;
      _labelText.FontAttributes = FontAttributes.Bold;
      double w = _labelText.Measure(double.PositiveInfinity, double.PositiveInfinity).Width;
      _labelText.FontAttributes = orig;
      return w;
    }
  }

  public LabelPickerControl()
  {
    InitializeComponent();

    // Remembers which native view already has handlers, so a repeated HandlerChanged with the same
    // platform view adds no duplicate handlers, while a new platform view gets its own.
    object? nativeRootTapWired = null;
    _rootBorder.HandlerChanged += (_, _) =>
    {
      if (nativeRootTapWired == _rootBorder.Handler?.PlatformView) return;
      if (_rootBorder.Handler?.PlatformView is Microsoft.UI.Xaml.UIElement nativeBorder)
      {
        // handledEventsToo lets taps already handled by inner native controls still reach the
        // spotlight service.
        nativeBorder.AddHandler(
          Microsoft.UI.Xaml.UIElement.TappedEvent,
          new Microsoft.UI.Xaml.Input.TappedEventHandler((_, _) =>
          {
            // brightness immediate (notify event); hold independent/sticky, do NOT ClearEditLock here —
            // edit lock clears on blur (unfocus) only, combined with stickiness
            SpotlightService.Instance.NotifyControlTap(this);
            // user opted into edit mode on this control -> release prior toolbar editor's hold
          SpotlightService.Instance.ClearSearchLockOnBackgroundTap();
          }),
          handledEventsToo: true);
        nativeBorder.PointerEntered += (_, _) => SpotlightService.Instance.SetActive(this);
        nativeBorder.PointerExited += (_, _) => SpotlightService.Instance.ClearActive(this);
        nativeRootTapWired = nativeBorder;
      }
    };

    // Focus takes the edit lock; losing focus releases both locks unless the dropdown popup is
    // open.
    ThePicker.Focused += (_, _) => SpotlightService.Instance.SetEditLock(this);
    ThePicker.Unfocused += (_, _) =>
    {
      // Keep locks while dropdown is open (popup steals focus but user is still choosing)
      if (_dropdownOpen) return;
      SpotlightService.Instance.ClearSearchLock(this);
      SpotlightService.Instance.ClearEditLock(this);
    };

    // Attach dropdown tracking + click handler via native ComboBox handler events
    ThePicker.HandlerChanged += (_, _) =>
    {
      if (ThePicker.Handler?.PlatformView is Microsoft.UI.Xaml.Controls.ComboBox cb)
      {
        // Click PopupRoot to open dropdown (fires after focus is established on click-to-focus,
        // unlike PointerPressed which fires before focus and gets blocked by the guard)
        cb.AddHandler(
          Microsoft.UI.Xaml.UIElement.PointerPressedEvent,
          new Microsoft.UI.Xaml.Input.PointerEventHandler((_, _) =>
          {
            if (!cb.IsDropDownOpen) cb.IsDropDownOpen = true;
          }),
          handledEventsToo: true);
        cb.DropDownOpened += (_, _) => _dropdownOpen = true;
        // The focus check is posted to the main thread so it runs after the close has been
        // handled; if the picker still has focus, the locks stay held.
        cb.DropDownClosed += (_, _) =>
        {
          _dropdownOpen = false;
          MainThread.BeginInvokeOnMainThread(() =>
          {
            if (!ThePicker.IsFocused)
            {
              SpotlightService.Instance.ClearSearchLock(this);
              SpotlightService.Instance.ClearEditLock(this);
            }
          });
        };
      }
    };

    // Tapping the label area focuses the picker, which in turn takes the edit lock.
    TapGestureRecognizer labelTap = new();
    labelTap.Tapped += (_, _) => ThePicker.Focus();
    _labelGrid.GestureRecognizers.Add(labelTap);

    // Covers the case where UpdateMeasureLabel ran before the measuring label had a width.
    _measureLbl.SizeChanged += (_, _) =>
    {
      if (_measureLbl.Width > 0)
      {
        ApplyPickerWidth(_measureLbl.Width);
      }
    };

    // Reapplies the tooltip whenever the icon gets a handler; an empty description sets nothing
    // here.
    _infoIcon.HandlerChanged += (_, _) =>
    {
      string plain = ExtractPlainText(DescriptionFormattedText);
      if (!string.IsNullOrEmpty(plain))
      {
        ToolTipProperties.SetText(_infoIcon, plain);
      }
    };

    // Colours are recomputed when IsEnabled changes, because OnSpotlightChanged only updates the
    // picker text colour while enabled.
    PropertyChanged += (_, e) =>
    {
      if (e.PropertyName == nameof(IsEnabled))
      {
        OnSpotlightChanged(SpotlightService.Instance.Active);
      }
    };

    Loaded += OnSpotlightLoaded;
    Loaded += (_, _) => UpdateMeasureLabel();
    Unloaded += OnSpotlightUnloaded;
  }

  private bool _isRegistered;

  /// <summary>
  /// Returns null for a null input; spans with null text count as empty. For example, "Max " + null
  /// + " rows " gives "Max  rows" after Trim.
  /// </summary>
  private static string ExtractPlainText(FormattedString fs)
  {
    if (fs == null) return null;
    return string.Concat(fs.Spans.Select(s => s.Text ?? string.Empty)).Trim();
  }

  /// <summary>
  /// "Longest" means the most characters, not the widest rendering; on a tie the first entry wins,
  /// and items that are not DropdownItem count as empty.
  /// </summary>
  private void UpdateMeasureLabel()
  {
    // Must measure against longest item, not selected item — dropdown list is as wide as its longest entry
    string longest = string.Empty;
    if (ItemsSource != null)
    {
      foreach (object item in ItemsSource)
      {
        string display = (item as Models.DropdownItem)?.display ?? string.Empty;
        if (display.Length > longest.Length) longest = display;
      }
    }

    if (string.IsNullOrEmpty(longest))
    {
      longest = (SelectedItem as Models.DropdownItem)?.display ?? string.Empty;
    }

    _measureLbl.Text = longest;

    // Measured in text units natively — apply directly, skip SizeChanged roundtrip
    if (_measureLbl.Width > 0)
    {
      ApplyPickerWidth(_measureLbl.Width);
    }
  }

  /// <summary>
  /// For example, text width 90 gives max(120, 142) = 142, and text width 40 gives max(120, 92) =
  /// 120.
  /// </summary>
  private void ApplyPickerWidth(double textWidth) =>
    ThePicker.WidthRequest = Math.Max(MinPickerWidth, textWidth + ArrowPadding);

  /// <summary>
  /// The ComboBox height fix is queued on every Loaded, but registration below happens only once
  /// per Loaded/Unloaded cycle.
  /// </summary>
  private void OnSpotlightLoaded(object? sender, EventArgs e)
  {
    if (ThePicker.Handler?.PlatformView is Microsoft.UI.Xaml.Controls.ComboBox cb)
    {
      // Deferred one-shot: MAUI sets MinHeight=32 at native creation, overriding any sync
      // OnHandlerChanged MinHeight set. DispatcherQueuePriority.Low (−10) guarantees this runs
      // AFTER MAUI's synchronous GetDesiredSize recursion, so the MinHeight=0 stick.
      cb.DispatcherQueue.TryEnqueue(Microsoft.UI.Dispatching.DispatcherQueuePriority.Low, () =>
      {
        cb.MinHeight = 0;
        cb.Height = 32;
      });
    }

    // Stops a second Loaded from registering again and subscribing OnSpotlightChanged twice.
    if (_isRegistered) return;
    _isRegistered = true;
    SpotlightService.Instance.Register(this);
    SpotlightService.Instance.ActiveControlChanged += OnSpotlightChanged;
    // Applies the current spotlight state at once rather than waiting for the next change event.
    OnSpotlightChanged(SpotlightService.Instance.Active);
  }

  private void OnSpotlightUnloaded(object? sender, EventArgs e)
  {
    // Resetting the flag lets a later Loaded register and subscribe again.
    _isRegistered = false;
    SpotlightService.Instance.Unregister(this);
    SpotlightService.Instance.ActiveControlChanged -= OnSpotlightChanged;
  }

  private void OnSpotlightChanged(object active)
  {
    // Spotlit when the active object is this control or, as the service reports, one of its
    // descendants.
    bool spotlit = active != null && (ReferenceEquals(active, this)
      || SpotlightService.IsDescendantOf(active, this));
    bool isLight = Microsoft.Maui.Controls.Application.Current?.RequestedTheme
      == Microsoft.Maui.ApplicationModel.AppTheme.Light;
    Color spotlitColor = SpotlightColors.Current;
    // The unspotlit colour follows the app theme: black for Light, white for any other theme,
    // including when no Application exists.
    Color defaultColor = isLight ? Microsoft.Maui.Graphics.Colors.Black : Microsoft.Maui.Graphics.Colors.White;
    _labelText.TextColor = spotlit ? spotlitColor : defaultColor;
    _labelText.FontAttributes = spotlit ? FontAttributes.Bold : FontAttributes.None;
    _labelText.Shadow = null;

    _rootBorder.Stroke = new Microsoft.Maui.Controls.SolidColorBrush(Microsoft.Maui.Graphics.Colors.Transparent);

    // Defer ThePicker updates to break synchronous binding recursion; dispatcher preserves ordering
    if (IsEnabled)
    {
      // A disabled picker keeps whatever text colour it last had.
      MainThread.BeginInvokeOnMainThread(() =>
      {
        ThePicker.TextColor = spotlit ? spotlitColor : defaultColor;
      });
    }
  }
}
