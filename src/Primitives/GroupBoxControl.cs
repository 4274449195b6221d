/*
 * A bordered group container built from MAUI views. A header grid puts a bold label in its star
 * column and an optional accessory in its auto column, a thin rule sits below it, and a vertical
 * stack below that receives child views. Pointer enter and exit on the control, its border, header
 * row and label tell a shared spotlight service to make this box active or to clear it. While
 * loaded, the box listens to that service, recolors its border and reports the result through a
 * callback. WinUI Tapped handlers on the border and header clear the service's search lock.
 */
using Ralmefen.Configuration.Editor.Controls.Services;
using Microsoft.Maui.ApplicationModel;
using Microsoft.Maui.Controls;
using Microsoft.Maui.Controls.Shapes;
using Microsoft.Maui.Graphics;
using Microsoft.Maui.Layouts;
using Microsoft.UI.Xaml.Input;

namespace Ralmefen.Configuration.Editor.Controls.Primitives;

public class GroupBoxControl : ContentView
{
    private readonly Border _border;
    private readonly VerticalStackLayout _contentStack;
    /// <summary>
    /// Kept separately because the font size alone cannot give back the level it came from.
    /// </summary>
    private int _headingLevel;
    private readonly Label _headerLabel;
    private readonly Grid _headerRow;
    public VerticalStackLayout ContentStack => _contentStack;

    public string LabelText
    {
        get => _headerLabel.Text;
        set => _headerLabel.Text = value;
    }

    public int HeadingLevel
    {
        get => _headingLevel;
        // Font size follows at once; for example level 2 gives 19, and level 0 or 9 gives 13.
        set { _headingLevel = value; _headerLabel.FontSize = HeadingFontSize(value); }
    }

    /// <summary>
    /// Levels 1 to 5 get falling sizes; any other value, including zero and negatives, gets 13, the
    /// same size the constructor starts with.
    /// </summary>
    public static double HeadingFontSize(int level) => level switch
    {
        1 => 22,
        2 => 19,
        3 => 17,
        4 => 15,
        5 => 14,
        _ => 13
    };

    /// <summary>Called when this GroupBox becomes spotlighted/un-spotlighted.</summary>
    public Action<bool>? StickyHeaderSpotlightCallback { get; set; }

    /// <summary>Sets a view in the right end of the header row (replaces any existing header accessory).</summary>
    public void SetHeaderAccessory(View accessory)
    {
        // Replace any existing accessory
        var existing = _headerRow.Children.OfType<View>().FirstOrDefault(v => Grid.GetColumn(v) == 1);
        // The label is set to column 0, so only an accessory in column 1 can match here. This
        // keeps at most one accessory in the row.
        if (existing != null)
            _headerRow.Remove(existing);

        Grid.SetColumn(accessory, 1);
        accessory.VerticalOptions = LayoutOptions.Center;
        _headerRow.Children.Add(accessory);
    }

    public GroupBoxControl()
    {
        // The theme is read once here, so the divider keeps this color after a theme change; the
        // border color is worked out again on each spotlight change.
        var isDark = Microsoft.Maui.Controls.Application.Current?.RequestedTheme == AppTheme.Dark;
        var dimBorderColor = isDark ? Color.FromArgb("#666666") : Color.FromArgb("#999999");
        var dimHeaderColor = isDark ? Color.FromArgb("#444444") : Color.FromArgb("#CCCCCC");

        _headerLabel = new Label
        {
            FontSize = 13,
            FontAttributes = FontAttributes.Bold,
            Margin = new Thickness(0, 0, 0, 0),
            VerticalOptions = LayoutOptions.Center
        };

        _headerRow = new Grid
        {
            ColumnDefinitions =
            {
                new ColumnDefinition(GridLength.Star),   // column 0: label
                new ColumnDefinition(GridLength.Auto),   // column 1: optional accessory
            }
        };
        Grid.SetColumn(_headerLabel, 0);
        _headerRow.Children.Add(_headerLabel);

        _contentStack = new VerticalStackLayout { Spacing = 8 };

        _border = new Border
        {
            StrokeShape = new RoundRectangle { CornerRadius = 6 },
            // Subtle by default - brightens on spotlight
            Stroke = new SolidColorBrush(dimBorderColor),
            StrokeThickness = 2,
            Padding = new Thickness(12, 16, 12, 12),
            BackgroundColor = Colors.Transparent
        };

        var inner = new VerticalStackLayout { Spacing = 0 };
        inner.Children.Add(_headerRow);
        inner.Children.Add(new BoxView
        {
            HeightRequest = 1,
            BackgroundColor = dimHeaderColor,
            Margin = new Thickness(0, 6, 0, 10)
        });
        inner.Children.Add(_contentStack);

        _border.Content = inner;
        Content = _border;
        VerticalOptions = LayoutOptions.Start;

        // The recognizers sit on nested views too, so one pointer move can raise several events,
        // and each of them names this same box.
        AddGesture(this);
        AddGesture(_border);
        AddGesture(_headerRow);
        AddGesture(_headerLabel);
        AddNativeTap(_border, "GroupBox.Border");
        AddNativeTap(_headerRow, "GroupBox.Header");
        AddNativeTap(_headerLabel, "GroupBox.Header");

        Loaded += OnLoaded;
        Unloaded += OnUnloaded;
    }

    public void AddChild(View view) => _contentStack.Add(view);

    private void OnLoaded(object? sender, EventArgs e)
    {
        // Paired with OnUnloaded so that the shared service stops holding handlers for a box that
        // has left the visual tree.
        SpotlightService.Instance.Register(this);
        SpotlightService.Instance.ActiveControlChanged += OnSpotlightChanged;
    }

    private void OnUnloaded(object? sender, EventArgs e)
    {
        SpotlightService.Instance.Unregister(this);
        SpotlightService.Instance.ActiveControlChanged -= OnSpotlightChanged;
    }

    private void OnSpotlightChanged(object? active)
    {
        // A descendant counts as active too, so a hovered nested control keeps this box
        // highlighted.
        var isActive = active is not null && (ReferenceEquals(active, this) ||
                                               SpotlightService.IsDescendantOf(active, this));
        var isDark = Microsoft.Maui.Controls.Application.Current?.RequestedTheme == AppTheme.Dark;

        if (isActive)
        {
            // Uses the "Primary" app resource when it is a Color and the fixed color when the key
            // is missing or holds another type.
            var activeColor = Microsoft.Maui.Controls.Application.Current?.Resources.TryGetValue("Primary", out var primColor) == true
                ? primColor as Color ?? Color.FromArgb("#512BD4")
                : Color.FromArgb("#512BD4");
            _border.Stroke = new SolidColorBrush(activeColor);
            _border.StrokeThickness = 2;
        }
        else
        {
            var dimColor = isDark ? Color.FromArgb("#666666") : Color.FromArgb("#999999");
            _border.Stroke = new SolidColorBrush(dimColor);
            _border.StrokeThickness = 2;
        }
        // Called on every change, so repeated false values do reach the callback.
        StickyHeaderSpotlightCallback?.Invoke(isActive);
    }

    private void AddGesture(View v)
    {
        var pointer = new PointerGestureRecognizer();
        pointer.PointerEntered += (_, _) => SpotlightService.Instance.SetActive(this);
        pointer.PointerExited += (_, _) => SpotlightService.Instance.ClearActive(this);
        v.GestureRecognizers.Add(pointer);
    }

    internal static void AddNativeTap(View v, string surface)
    {
        object? wired = null;
        v.HandlerChanged += (_, _) =>
        {
            // HandlerChanged can fire more than once; remembering the hooked element stops a
            // second Tapped handler on it, while a new platform view is hooked again.
            if (wired == v.Handler?.PlatformView) return;
            // A null handler, or a platform view that is not a WinUI UIElement, leaves nothing
            // wired.
            if (v.Handler?.PlatformView is not Microsoft.UI.Xaml.UIElement el) return;
            el.Tapped += (_, _) => { SpotlightService.Instance.ClearSearchLockOnBackgroundTap(); };
            wired = el;
        };
    }
}
