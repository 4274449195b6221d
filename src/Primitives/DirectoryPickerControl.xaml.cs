/*
 * A Windows MAUI ContentView lets the user choose a folder and exposes the chosen path through the
 * two-way bindable SelectedPath. A path reaches the entry either from a binding, through
 * OnSelectedPathChanged, or from the native folder picker in OnBrowseClicked. The shared
 * _suppressEntrySync flag marks when the control itself is writing the entry text. The constructor
 * strips the native TextBox borders once a handler exists and reports pointer hover to
 * SpotlightService. Loaded registers with that service, Unloaded undoes it, and OnSpotlightChanged
 * restyles the root border whenever the active control changes.
 */
using System;
using System.Linq;
using Microsoft.Maui.Controls;
using System.ComponentModel;
using System.Diagnostics.CodeAnalysis;
using Windows.Storage.Pickers;
using WinRT.Interop;
using Microsoft.Maui.Controls.Xaml;

namespace Ralmefen.Configuration.Editor.Controls.Primitives;

/// <summary>
/// Directory selection control: a caption, an optional description and a
/// read-only path entry with a Browse button that opens the folder picker.
/// </summary>
[XamlCompilation(XamlCompilationOptions.Compile)]
public partial class DirectoryPickerControl : ContentView
{
    // -------------------------------------------------------------------------
    // Bindable properties
    // -------------------------------------------------------------------------

    public string LabelText
    {
        get => (string)GetValue(LabelTextProperty);
        set => SetValue(LabelTextProperty, value);
    }

    public FormattedString DescriptionFormattedText
    {
        get => (FormattedString)GetValue(DescriptionFormattedTextProperty);
        set => SetValue(DescriptionFormattedTextProperty, value);
    }

    /// <summary>
    /// Selected directory path. Setting this programmatically updates the entry.
    /// </summary>
    public string SelectedPath
    {
        get => (string)GetValue(SelectedPathProperty);
        set => SetValue(SelectedPathProperty, value);
    }

    public static readonly BindableProperty LabelTextProperty =
        BindableProperty.Create(nameof(LabelText), typeof(string), typeof(DirectoryPickerControl),
            string.Empty, BindingMode.OneWay);

    /// <summary>
    /// Defaults to null, and its change handler decides whether the description label is shown at
    /// all.
    /// </summary>
    public static readonly BindableProperty DescriptionFormattedTextProperty =
        BindableProperty.Create(nameof(DescriptionFormattedText), typeof(FormattedString),
            typeof(DirectoryPickerControl), null, BindingMode.OneWay,
            propertyChanged: OnDescriptionChanged);

    /// <summary>
    /// TwoWay by default, so a folder chosen with Browse flows back to the bound source without
    /// extra binding setup; the default path is an empty string.
    /// </summary>
    public static readonly BindableProperty SelectedPathProperty =
        BindableProperty.Create(nameof(SelectedPath), typeof(string),
            typeof(DirectoryPickerControl), string.Empty, BindingMode.TwoWay,
            propertyChanged: OnSelectedPathChanged);

    public DirectoryPickerControl()
    {
        InitializeComponent();

        // Hook HandlerChanged to strip the native TextBox border brushes
        // the moment the native object exists.
        _dirEntry.HandlerChanged += (_, _) =>
        {
            // HandlerChanged also fires when the handler is removed; then Handler is null, the
            // pattern fails and nothing is changed.
            if (_dirEntry.Handler?.PlatformView is Microsoft.UI.Xaml.Controls.TextBox platformEntry)
            {
                // Overriding these theme resource keys on the TextBox makes the border transparent
                // in the normal, pointer-over, focused and disabled states alike.
                platformEntry.Resources["TextControlBorderBrush"] =
                    new Microsoft.UI.Xaml.Media.SolidColorBrush(Microsoft.UI.Colors.Transparent);
                platformEntry.Resources["TextControlBorderBrushPointerOver"] =
                    new Microsoft.UI.Xaml.Media.SolidColorBrush(Microsoft.UI.Colors.Transparent);
                platformEntry.Resources["TextControlBorderBrushFocused"] =
                    new Microsoft.UI.Xaml.Media.SolidColorBrush(Microsoft.UI.Colors.Transparent);
                platformEntry.Resources["TextControlBorderBrushDisabled"] =
                    new Microsoft.UI.Xaml.Media.SolidColorBrush(Microsoft.UI.Colors.Transparent);
                // A zero MinHeight lets the entry shrink below the native TextBox's default
                // minimum height.
                platformEntry.MinHeight = 0;
            }
        };

        // Subscribe to Pointer events to broadcast hover state to the Spotlight service
        var pointerGesture = new PointerGestureRecognizer();
        pointerGesture.PointerEntered += (_, _) =>
            Services.SpotlightService.Instance.SetActive(this);
        pointerGesture.PointerExited += (_, _) =>
            Services.SpotlightService.Instance.ClearActive(this);
        GestureRecognizers.Add(pointerGesture);

        // The service subscriptions live only between Loaded and Unloaded, so the singleton's
        // event does not hold the control after it leaves the visual tree.
        Loaded += OnSpotlightLoaded;
        Unloaded += OnSpotlightUnloaded;
    }

    // -------------------------------------------------------------------------
    // Change handlers
    // -------------------------------------------------------------------------

    private static void OnDescriptionChanged(BindableObject b, object? oldValue, object? newValue)
    {
        if (b is not DirectoryPickerControl control) return;

        // A null description, or a FormattedString with no spans, hides the label; the previously
        // assigned FormattedText is left in place, only hidden.
        if (newValue is FormattedString fs && fs.Spans.Count > 0)
        {
            control._descLabel.FormattedText = fs;
            control._descLabel.IsVisible = true;
        }
        else
        {
            control._descLabel.IsVisible = false;
        }
    }

    /// <summary>
    /// True while the control itself writes to the entry, so OnSelectedPathChanged skips its own
    /// write during that window.
    /// </summary>
    private bool _suppressEntrySync;

    private static void OnSelectedPathChanged(BindableObject b, object? oldValue, object? newValue)
    {
        if (b is not DirectoryPickerControl control) return;
        if (control._suppressEntrySync) return;

        control._suppressEntrySync = true;
        // A null path is passed through unchanged and clears the entry text.
        control._dirEntry.Text = (string?)newValue;
        control._suppressEntrySync = false;
    }

    // -------------------------------------------------------------------------
    // Interaction
    // -------------------------------------------------------------------------

    /// <summary>Hides the Browse action button.</summary>
    public void HideActionButtons() => _browseBtn.IsVisible = false;

    private async void OnBrowseClicked(object? sender, EventArgs e)
    {
        // On MAUI Windows, FolderPicker must be initialized with the native window handle
        var window = Microsoft.Maui.Controls.Application.Current?.Windows.FirstOrDefault()
                        ?.Handler?.PlatformView as Microsoft.UI.Xaml.Window;
        IntPtr hwnd = window is not null ? WindowNative.GetWindowHandle(window) : IntPtr.Zero;
        // With no application window or no native handler the handle stays zero and the click does
        // nothing, because the picker needs an owner window.
        if (hwnd == IntPtr.Zero) return;

        var folderPicker = new FolderPicker { SuggestedStartLocation = PickerLocationId.DocumentsLibrary };
        // The single wildcard entry places no restriction on file types.
        folderPicker.FileTypeFilter.Add("*");
        InitializeWithWindow.Initialize(folderPicker, hwnd);

        // Returns null when the user cancels, which leaves SelectedPath and the entry unchanged.
        var folder = await folderPicker.PickSingleFolderAsync();
        if (folder is not null)
        {
            _suppressEntrySync = true;
            _dirEntry.Text = folder.Path;
            _suppressEntrySync = false;

            // The flag is already cleared here, so this assignment still reaches
            // OnSelectedPathChanged, which writes the same path to the entry again and pushes it
            // to the binding.
            SelectedPath = folder.Path;
        }
    }
    // -------------------------------------------------------------------------
    // Spotlight Service State Handling
    // -------------------------------------------------------------------------

    private void OnSpotlightLoaded(object? sender, EventArgs e)
    {
        Services.SpotlightService.Instance.Register(this);
        Services.SpotlightService.Instance.ActiveControlChanged += OnSpotlightChanged;
        // Applies the current state at once, so a control loaded while it or a descendant is
        // already active shows the highlight without waiting for the next change.
        OnSpotlightChanged(Services.SpotlightService.Instance.Active);
    }

    private void OnSpotlightUnloaded(object? sender, EventArgs e)
    {
        // Mirrors OnSpotlightLoaded, dropping both the registration and the event handler.
        Services.SpotlightService.Instance.Unregister(this);
        Services.SpotlightService.Instance.ActiveControlChanged -= OnSpotlightChanged;
    }

    private void OnSpotlightChanged(object? active)
    {
        // The card is highlighted when the active object is the card itself or any descendant of
        // it, so hovering an inner child keeps the card lit. A null or unrelated active object
        // clears the highlight.
        if (active != null && (active == this || Services.SpotlightService.IsDescendantOf(active, this)))
        {
            // Spotlight this card using the theme primary colour
            var primary = Microsoft.Maui.Controls.Application.Current?.Resources.TryGetValue("Primary", out var primaryToken) == true
                          && primaryToken is Microsoft.Maui.Graphics.Color primaryColor
                          ? primaryColor
                          : Microsoft.Maui.Graphics.Color.FromArgb("#512BD4");

            // The stroke uses the application's "Primary" resource when it exists and is a Color,
            // and the fixed fallback colour otherwise.
            _rootBorder.Stroke = new Microsoft.Maui.Controls.SolidColorBrush(primary);
            _rootBorder.StrokeThickness = 1.5;
        }
        else
        {
            // No spotlight: clear the border stroke
            _rootBorder.Stroke = new Microsoft.Maui.Controls.SolidColorBrush(Microsoft.Maui.Graphics.Colors.Transparent);
            // A transparent stroke of thickness 1, compared with 1.5 when lit, marks the
            // unhighlighted state.
            _rootBorder.StrokeThickness = 1;
        }
    }
}
