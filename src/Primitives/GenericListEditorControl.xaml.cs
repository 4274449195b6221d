/*
 * Edits a bindable list of strings: an entry and add button append trimmed, non-duplicate values
 * after an optional validator check, and tapped delete items remove them. A label next to the
 * input is tied into the shared SpotlightService, which recolours the label, items, placeholder
 * and add button when this control or one of its descendants is active. Focus on the entry or add
 * button takes an edit lock that unfocus clears. The collection's CollectionChanged subscription
 * is held only between Loaded and Unloaded, or when Items is replaced while loaded. It drives the
 * empty-state label. On WinUI, native handlers resize the entry and button and route taps to the
 * spotlight service.
 */
using System;
using System.Collections.ObjectModel;
using System.Collections.Specialized;
using System.Linq;
using Microsoft.Maui.ApplicationModel;
using Microsoft.Maui.Controls;
using Microsoft.Maui.Graphics;
using Ralmefen.Configuration.Editor.Controls.Services;

namespace Ralmefen.Configuration.Editor.Controls.Primitives;

public partial class GenericListEditorControl : ContentView
{
    /// <summary>
    /// Two-way, with a default creator so each instance starts with its own empty collection.
    /// Assigning a new collection goes through OnItemsReplaced, which moves the change subscription
    /// from the old collection to the new one.
    /// </summary>
    public static readonly BindableProperty ItemsProperty =
        BindableProperty.Create(
            nameof(Items),
            typeof(ObservableCollection<string>),
            typeof(GenericListEditorControl),
            null,
            BindingMode.TwoWay,
            propertyChanged: (b, o, n) =>
                ((GenericListEditorControl)b).OnItemsReplaced(
                    o as ObservableCollection<string>, n as ObservableCollection<string>),
            defaultValueCreator: _ => new ObservableCollection<string>());

    public ObservableCollection<string> Items
    {
        get => (ObservableCollection<string>)GetValue(ItemsProperty);
        set => SetValue(ItemsProperty, value);
    }

    public static readonly BindableProperty ItemTypeNameProperty =
        BindableProperty.Create(
            nameof(ItemTypeName),
            typeof(string),
            typeof(GenericListEditorControl),
            string.Empty,
            BindingMode.OneWay);

    public string ItemTypeName
    {
        get => (string)GetValue(ItemTypeNameProperty);
        set => SetValue(ItemTypeNameProperty, value);
    }

    public static readonly BindableProperty LabelTextProperty =
        BindableProperty.Create(
            nameof(LabelText),
            typeof(string),
            typeof(GenericListEditorControl),
            string.Empty,
            BindingMode.OneWay);

    public string LabelText
    {
        get => (string)GetValue(LabelTextProperty);
        set => SetValue(LabelTextProperty, value);
    }

    /// <summary>
    /// Default placeholder text shown in the entry when no Placeholder is bound.
    /// </summary>
    public static readonly BindableProperty PlaceholderProperty =
        BindableProperty.Create(
            nameof(Placeholder),
            typeof(string),
            typeof(GenericListEditorControl),
            "Add new item...",
            BindingMode.OneWay);

    public string Placeholder
    {
        get => (string)GetValue(PlaceholderProperty);
        set => SetValue(PlaceholderProperty, value);
    }

    /// <summary>
    /// Rich description shown as tool-tip on the info icon.
    /// </summary>
    public static readonly BindableProperty DescriptionFormattedTextProperty =
        BindableProperty.Create(
            nameof(DescriptionFormattedText),
            typeof(FormattedString),
            typeof(GenericListEditorControl),
            null,
            BindingMode.OneWay,
            propertyChanged: (b, _, n) =>
            {
                // Empty or whitespace-only descriptions give empty text after the trim in
                // ExtractPlainText. The icon is then hidden with opacity 0, so it keeps its layout
                // space, and its tooltip is cleared.
                var ctrl = (GenericListEditorControl)b;
                var text = ExtractPlainText(n as FormattedString);
                ctrl._infoIcon.Opacity = string.IsNullOrEmpty(text) ? 0 : 1;
                ToolTipProperties.SetText(ctrl._infoIcon, string.IsNullOrEmpty(text) ? null : text);
            });

    public FormattedString DescriptionFormattedText
    {
        get => (FormattedString)GetValue(DescriptionFormattedTextProperty);
        set => SetValue(DescriptionFormattedTextProperty, value);
    }

    public static readonly BindableProperty ItemTextColorProperty =
        BindableProperty.Create(
            nameof(ItemTextColor),
            typeof(Color),
            typeof(GenericListEditorControl),
            Colors.Black,
            BindingMode.OneWay);

    public Color ItemTextColor
    {
        get => (Color)GetValue(ItemTextColorProperty);
        set => SetValue(ItemTextColorProperty, value);
    }

    /// <summary>
    /// Called with the trimmed entry text before adding. A non-null return is shown as the error
    /// and blocks the add. A null return accepts the value.
    /// </summary>
    public static readonly BindableProperty ValidatorProperty =
        BindableProperty.Create(
            nameof(Validator),
            typeof(Func<string, string>),
            typeof(GenericListEditorControl));

    public Func<string, string> Validator
    {
        get => (Func<string, string>)GetValue(ValidatorProperty);
        set => SetValue(ValidatorProperty, value);
    }

    public static readonly BindableProperty ShowDeleteButtonsProperty =
        BindableProperty.Create(
            nameof(ShowDeleteButtons),
            typeof(bool),
            typeof(GenericListEditorControl),
            true,
            BindingMode.OneWay);

    public bool ShowDeleteButtons
    {
        get => (bool)GetValue(ShowDeleteButtonsProperty);
        set => SetValue(ShowDeleteButtonsProperty, value);
    }

    /// <summary>
    /// Hides the add row and sets ShowDeleteButtons to false, so only the existing items remain
    /// visible.
    /// </summary>
    public void HideActionButtons()
    {
        _addRow.IsVisible = false;
        ShowDeleteButtons = false;
    }

    public void FocusEntry()
    {
        ItemEntry.Focus();
    }

    public void SetRequired(bool required)
    {
        _requiredMark.Opacity = required ? 1 : 0;
    }

    /// <summary>
    /// Before the label grid has a measured width this returns 0. Example: a left padding of 12 and
    /// a label width of 100 give 12 + 100 + 8 = 120.
    /// </summary>
    public double InputColumnOffset =>
        _labelGrid.Width > 0 ? _rootBorder.Padding.Left + _labelGrid.Width + 8 : 0;

    public void SetLabelColumnWidth(double w)
    {
        _labelText.WidthRequest = w;
    }

    /// <summary>
    /// Measures the label in bold, the weight OnSpotlightChanged applies while active, so the width
    /// also covers the spotlighted state. The previous font attributes are then restored.
    /// </summary>
    public double NaturalLabelWidth
    {
        get
        {
            var previous = _labelText.FontAttributes;
            _labelText.FontAttributes = FontAttributes.Bold;
            double width = _labelText.Measure(double.PositiveInfinity, double.PositiveInfinity).Width;
            _labelText.FontAttributes = previous;
            return width;
        }
    }

    /// <summary>
    /// True between Loaded and Unloaded. OnItemsReplaced checks it so it does not subscribe before
    /// OnSpotlightLoaded does.
    /// </summary>
    private bool _isLoaded;

    public GenericListEditorControl()
    {
        InitializeComponent();

        // Pointer spotlight
        var pointerGesture = new PointerGestureRecognizer();
        // Hovering makes this control the active spotlight target, and leaving clears it only for
        // this control.
        pointerGesture.PointerEntered += (_, _) => SpotlightService.Instance.SetActive(this);
        pointerGesture.PointerExited += (_, _) => SpotlightService.Instance.ClearActive(this);
        GestureRecognizers.Add(pointerGesture);

        // Native tap for unlocking
        object? nativeRootTapWired = null;
        _rootBorder.HandlerChanged += (_, _) =>
        {
            // HandlerChanged can fire again with the same platform view. Comparing against the
            // view already wired stops the tap handler from being added twice, while a new native
            // view still gets one.
            if (nativeRootTapWired == _rootBorder.Handler?.PlatformView) return;

            if (_rootBorder.Handler?.PlatformView is Microsoft.UI.Xaml.UIElement native)
            {
                // handledEventsToo makes taps that child controls already handled still reach the
                // spotlight service.
                native.AddHandler(
                    Microsoft.UI.Xaml.UIElement.TappedEvent,
                    new Microsoft.UI.Xaml.Input.TappedEventHandler((_, _) =>
                    {
                        SpotlightService.Instance.NotifyControlTap(this);
                        SpotlightService.Instance.ClearSearchLockOnBackgroundTap();
                    }),
                    handledEventsToo: true);
                nativeRootTapWired = native;
            }
        };

        // Native entry sizing
        ItemEntry.HandlerChanged += (_, _) =>
        {
            if (ItemEntry.Handler?.PlatformView is Microsoft.UI.Xaml.Controls.TextBox tb)
            {
                // Clearing the native minimum height lets the 8/2 padding decide the entry's
                // height.
                tb.MinHeight = 0;
                tb.Padding = new Microsoft.UI.Xaml.Thickness(8, 2, 8, 2);
            }
        };

        _addButton.HandlerChanged += (_, _) =>
        {
            // Forces the native add button to a fixed 32 by 32 square with no padding, overriding
            // its default minimum size.
            if (_addButton.Handler?.PlatformView is Microsoft.UI.Xaml.Controls.Button btn)
            {
                btn.MinHeight = 0;
                btn.MinWidth = 0;
                btn.Height = 32;
                btn.Width = 32;
                btn.Padding = new Microsoft.UI.Xaml.Thickness(0);
            }
        };

        // Native tooltip fallback
        _infoIcon.HandlerChanged += (_, _) =>
        {
            // A recreated native icon needs its tooltip set again, so a non-empty description is
            // re-applied whenever the handler changes.
            var plain = ExtractPlainText(DescriptionFormattedText);
            if (!string.IsNullOrEmpty(plain))
                ToolTipProperties.SetText(_infoIcon, plain);
        };

        // Tap label to focus entry
        var labelTap = new TapGestureRecognizer();
        labelTap.Tapped += (_, _) => ItemEntry.Focus();
        _labelGrid.GestureRecognizers.Add(labelTap);

        // Edit locks
        ItemEntry.Focused += (_, _) => SpotlightService.Instance.SetEditLock(this);
        // Losing focus drops both the search lock and the edit lock held by this control.
        ItemEntry.Unfocused += (_, _) =>
        {
            SpotlightService.Instance.ClearSearchLock(this);
            SpotlightService.Instance.ClearEditLock(this);
        };
        _addButton.Focused += (_, _) => SpotlightService.Instance.SetEditLock(this);
        _addButton.Unfocused += (_, _) =>
        {
            SpotlightService.Instance.ClearSearchLock(this);
            SpotlightService.Instance.ClearEditLock(this);
        };

        // Spotlight registration
        PropertyChanged += (_, e) =>
        {
            // Enabling or disabling changes which colours apply, so the spotlight styling is
            // recomputed.
            if (e.PropertyName == nameof(IsEnabled))
                OnSpotlightChanged(SpotlightService.Instance.Active);
        };

        // Subscription and registration happen in OnSpotlightLoaded first, then the empty-state
        // label is synced to the current Items.
        Loaded += OnSpotlightLoaded;
        Loaded += (_, _) => UpdateEmptyState();
        Unloaded += OnSpotlightUnloaded;
    }

    private void OnSpotlightLoaded(object? sender, EventArgs e)
    {
        _isLoaded = true;
        // Paired with the unsubscribe in OnSpotlightUnloaded, so an unloaded control holds no
        // handler on the collection.
        if (Items is not null) Items.CollectionChanged += OnItemsCollectionChanged;
        SpotlightService.Instance.Register(this);
        SpotlightService.Instance.ActiveControlChanged += OnSpotlightChanged;
        // Applies the current spotlight state right away instead of waiting for the next change.
        OnSpotlightChanged(SpotlightService.Instance.Active);
    }

    private void OnSpotlightUnloaded(object? sender, EventArgs e)
    {
        _isLoaded = false;
        if (Items is not null) Items.CollectionChanged -= OnItemsCollectionChanged;
        SpotlightService.Instance.Unregister(this);
        SpotlightService.Instance.ActiveControlChanged -= OnSpotlightChanged;
    }

    private void OnSpotlightChanged(object? active)
    {
        // The control also counts as active when the active object is one of its descendants, such
        // as the entry or a button.
        bool isSelf = active is not null &&
                      (active == this || SpotlightService.IsDescendantOf(active, this));

        bool isDark = Application.Current?.RequestedTheme == AppTheme.Dark;
        Color spotlightColor = SpotlightColors.Current;
        Color defaultColor = isDark ? Colors.White : Colors.Black;

        _labelText.TextColor = isSelf ? spotlightColor : defaultColor;
        _labelText.FontAttributes = isSelf ? FontAttributes.Bold : FontAttributes.None;
        _labelText.Shadow = null;

        // The border stroke is reset to transparent on every spotlight change, whether or not this
        // control is active.
        _rootBorder.Stroke = new SolidColorBrush(Colors.Transparent);

        if (IsEnabled)
        {
            _emptyLabel.TextColor = isSelf ? spotlightColor : Colors.Gray;
            ItemTextColor = isSelf ? spotlightColor : defaultColor;
            ItemEntry.PlaceholderColor = isSelf ? spotlightColor : Colors.Gray;
            // Uses the PrimaryDark or Primary resource for the current theme when it exists and is
            // a Color, and otherwise falls back to a fixed hex colour.
            _addButton.BackgroundColor = isDark
                ? (Application.Current?.Resources.TryGetValue("PrimaryDark", out var pd) == true
                    ? pd as Color : null) ?? Color.FromArgb("#6B3FE0")
                : (Application.Current?.Resources.TryGetValue("Primary", out var p) == true
                    ? p as Color : null) ?? Color.FromArgb("#512BD4");
        }
        else
        {
            // Disabled controls grey the item text and add button. The empty label and placeholder
            // keep whatever colours they were last given.
            ItemTextColor = Colors.Gray;
            _addButton.BackgroundColor = Color.FromArgb("#888888");
        }
    }

    private void OnItemsReplaced(ObservableCollection<string>? old, ObservableCollection<string>? @new)
    {
        if (old is not null) old.CollectionChanged -= OnItemsCollectionChanged;
        // Only subscribe while loaded. If the control is not loaded, OnSpotlightLoaded will
        // subscribe to the current collection later.
        if (@new is not null && _isLoaded) @new.CollectionChanged += OnItemsCollectionChanged;
        UpdateEmptyState();
    }

    private void OnItemsCollectionChanged(object? sender, NotifyCollectionChangedEventArgs e)
    {
        UpdateEmptyState();
    }

    private void UpdateEmptyState()
    {
        // A null collection counts as empty.
        _emptyLabel.IsVisible = (Items?.Count ?? 0) == 0;
    }

    private void OnAddClicked(object? sender, EventArgs e)
    {
        // Assigns through the property, so a new collection also passes through OnItemsReplaced.
        Items ??= new ObservableCollection<string>();

        // Live validation before add
        var val = ItemEntry.Text?.Trim() ?? string.Empty;
        // Blank input skips the validator, and TryAddItem then rejects it, so nothing is shown or
        // added.
        if (Validator is not null && !string.IsNullOrWhiteSpace(val))
        {
            var error = Validator(val);
            if (error is not null)
            {
                _validationLabel.Text = error;
                _validationLabel.IsVisible = true;
                return;
            }
        }

        // Receives the raw text and trims it itself. Example: "  a " becomes "a". If "a" is
        // already present it returns false, and the entry keeps its text.
        if (TryAddItem(Items, ItemEntry.Text))
        {
            ItemEntry.Text = string.Empty;
            _validationLabel.IsVisible = false;
            SpotlightService.Instance.ClearSearchLock(this);
        }
    }

    private void OnDeleteClicked(object? sender, EventArgs e)
    {
        if (Items is null) return;

        // The item to remove comes from the tap gesture's Parameter. Anything that is not a string
        // is ignored.
        var item = (e as TappedEventArgs)?.Parameter as string;
        if (item is not null)
        {
            // Remove deletes only the first matching string.
            MainThread.BeginInvokeOnMainThread(() => Items.Remove(item));
            SpotlightService.Instance.ClearSearchLock(this);
        }
    }

    private void OnItemEntryTextChanged(object? sender, TextChangedEventArgs e)
    {
        // Any edit to the entry hides a previous validation error until the next add attempt.
        _validationLabel.IsVisible = false;
    }

    // Extracts plain text from a FormattedString by concatenating all Spans.
    private static string ExtractPlainText(FormattedString? fs)
        => fs is null ? null! : string.Concat(fs.Spans.Select(s => s.Text ?? string.Empty)).Trim();

    // Adds item to the collection with duplicate guard.
    internal static bool TryAddItem(ObservableCollection<string> items, string rawInput)
    {
        // Null, empty and whitespace-only input is rejected before trimming.
        if (string.IsNullOrWhiteSpace(rawInput)) return false;
        var value = rawInput.Trim();
        // Contains uses the default ordinal string comparison, so "Foo" and "foo" are both
        // accepted as different items.
        if (items.Contains(value)) return false;
        items.Add(value);
        return true;
    }

    // Removes item from collection.
    internal static bool TryRemoveItem(ObservableCollection<string> items, string item) => items.Remove(item);
}
