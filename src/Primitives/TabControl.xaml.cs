/*
 * A tab container built entirely in code: each assignment of Tabs rebuilds the header strip, a
 * bordered content slot and one content view per tab, then selects the first tab. In top-level
 * mode, the content border, a sticky area and the strip share one Grid cell. That mode follows an
 * external ScrollView attached by the host, and floats the header strips of nested sticky
 * TabControls inside the selected tab while they are scrolled past. In nested sticky mode, a
 * parent can detach this control's strip, which leaves a same-height placeholder, and later
 * reattach it. Selection recolours headers from application resources, creates lazy content,
 * resets sticky tracking and raises TabSelected. Theme changes re-run the current selection.
 */
using Ralmefen.Configuration.Editor.Controls.Primitives.Models;
using Ralmefen.Configuration.Editor.Controls.Services;
using Microsoft.Maui.ApplicationModel;
using Microsoft.Maui.Controls.Shapes;
using Microsoft.Maui.Devices;
using Microsoft.Maui.Graphics;
using System;

namespace Ralmefen.Configuration.Editor.Controls.Primitives;


public partial class TabControl : ContentView
{
    /// <summary>
    /// Each SetValue of Tabs rebuilds the whole control through BuildTabs. Adding to or removing
    /// from the same list instance calls no SetValue, so it does not rebuild. The default creator
    /// gives every instance its own empty list.
    /// </summary>
    public static readonly BindableProperty TabsProperty =
        BindableProperty.Create(nameof(Tabs), typeof(IList<TabItem>), typeof(TabControl),
            defaultValueCreator: _ => new List<TabItem>(),
            defaultBindingMode: BindingMode.OneWay,
            propertyChanged: (bindable, _, _) => ((TabControl)bindable).BuildTabs());

    /// <summary>
    /// Has no change callback. BuildTabs reads it to pick a layout, so a later change only affects
    /// the next rebuild; the public strip accessors read it live.
    /// </summary>
    public static readonly BindableProperty NestedModeProperty =
        BindableProperty.Create(nameof(NestedMode), typeof(bool), typeof(TabControl), false);

    /// <summary>
    /// Like NestedMode, it is read at build time and by the accessors. Without it, a nested control
    /// never offers its strip for detaching.
    /// </summary>
    public static readonly BindableProperty StickyHeaderProperty =
        BindableProperty.Create(nameof(StickyHeader), typeof(bool), typeof(TabControl), true);

    /// <summary>
    /// These are assigned by BuildTabs and stay null until Tabs holds at least one item, which is
    /// why the methods below null-check them.
    /// </summary>
    private Grid _tabStrip = null!;
    private ContentView _contentSlot = null!;
    private Microsoft.Maui.Controls.Border _contentBorder = null!;
    /// <summary>
    /// Set only through AttachExternalScroll. Its ScrollY and Content drive all sticky
    /// calculations, and UpdateInnerStickyState returns early while it is null.
    /// </summary>
    private ScrollView? _contentScroll;
    /// <summary>
    /// Created only in top-level mode. SelectTab and UpdateScrollPadding use its presence to decide
    /// whether sticky tracking and margin layout apply.
    /// </summary>
    private VerticalStackLayout _stickyArea = null!;
    /// <summary>
    /// A 2-unit baseline. In nested sticky mode it sits in row 1 of the strip, so it travels with a
    /// detached strip. In top-level mode it is overlaid at the top edge of the content.
    /// </summary>
    private Microsoft.Maui.Controls.BoxView? _contentTopBorder;
    private VerticalStackLayout? _nestedLayout;
    /// <summary>
    /// Takes the strip's place in the nested layout while a parent hosts the strip, so content
    /// below does not jump upward.
    /// </summary>
    private BoxView? _tabStripPlaceholder;
    private bool _isStripDetached;
    private bool _isDark;
    private bool _isSpotlit;
    /// <summary>
    /// These brushes are created once and then recoloured in place, so borders already holding them
    /// update together.
    /// </summary>
    private SolidColorBrush? _spotlitBrush;
    private SolidColorBrush? _normalBrush;
    private SolidColorBrush? _tabSelectedBrush;
    private SolidColorBrush? _tabUnselectedBrush;
    /// <summary>
    /// The subscribed delegates are kept so that BuildTabs can remove closures from the previous
    /// build before creating new views.
    /// </summary>
    private EventHandler? _tabStripSizeChangedHandler;
    private EventHandler? _stickyAreaSizeChangedHandler;
    private EventHandler? _tabStripNestedSizeChangedHandler;
    /// <summary>
    /// The widest width any content view has reported. It becomes the slot's minimum width, so
    /// switching from a 400-wide tab to a 320-wide tab keeps the slot at 400.
    /// </summary>
    private double _maxContentWidth;
    /// <summary>
    /// -1 means no selection. SelectTab ignores a request for the current index, so setting this to
    /// -1 forces a full refresh.
    /// </summary>
    private int _selectedIndex = -1;
    /// <summary>
    /// Nested sticky TabControls found in the selected tab's content, in the order the search
    /// yields them.
    /// </summary>
    private readonly List<TabControl> _stickyInnerTabs = [];
    /// <summary>
    /// Inner tabs whose strip is currently hosted in this control's sticky area.
    /// </summary>
    private readonly HashSet<TabControl> _currentlyStickyTabs = [];
    /// <summary>
    /// Inner tabs whose whole body is above the scroll position. Their strip is out of the sticky
    /// area but may still be detached.
    /// </summary>
    private readonly HashSet<TabControl> _pastInnerTabs = [];
    /// <summary>
    /// The active tab background from the last selection, reused as the background of floating
    /// strips.
    /// </summary>
    private Color _currentTint = Colors.Transparent;
    /// <summary>
    /// Sticky rows keyed by the rounded Y of a strip in scroll content. The sorted keys give
    /// document order for insertion.
    /// </summary>
    private readonly SortedDictionary<int, Grid> _stickyRows = [];
    /// <summary>
    /// Records which sticky row each floating inner tab was put in, so removal can find it.
    /// </summary>
    private readonly Dictionary<TabControl, int> _tabStripYKey = [];
    /// <summary>
    /// The header borders, labels, underlines, content views and factories are parallel lists that
    /// share the tab index.
    /// </summary>
    private readonly List<Microsoft.Maui.Controls.Border> _tabBorders = [];
    private readonly List<Label> _tabLabels = [];
    private readonly List<BoxView> _underlines = [];
    private readonly List<ContentView> _contentViews = [];
    private readonly List<Func<View>?> _contentFactories = [];

    public IList<TabItem> Tabs
    {
        get => (IList<TabItem>)GetValue(TabsProperty);
        set => SetValue(TabsProperty, value);
    }
    public bool NestedMode { get => (bool)GetValue(NestedModeProperty); set => SetValue(NestedModeProperty, value); }
    public bool StickyHeader { get => (bool)GetValue(StickyHeaderProperty); set => SetValue(StickyHeaderProperty, value); }

    /// <summary>
    /// Exposed only in nested sticky mode, so a parent can move the strip in and out of its sticky
    /// area.
    /// </summary>
    public View? TabStrip => NestedMode && StickyHeader ? _tabStrip : null;

    /// <summary>Populated as soon as <see cref="BuildTabs"/> runs, so parents can read the strip position before and after sticky tabs detach it.</summary>
    public View? StripPositionView => NestedMode && StickyHeader
        ? (_isStripDetached ? _tabStripPlaceholder : _tabStrip)
        : null;

    /// <summary>
    /// True between a successful DetachTabStrip and the matching AttachTabStrip.
    /// </summary>
    public bool IsStripDetached => _isStripDetached;
    /// <summary>
    /// Raised at the end of SelectTab with the new index, including the automatic selection of tab
    /// 0 at every rebuild.
    /// </summary>
    public event EventHandler<int>? TabSelected;

    /// <summary>
    /// Returns null when the control is not nested and sticky, or is already detached. Otherwise it
    /// swaps the strip out for the placeholder and returns the strip, which the caller must host
    /// and later hand back through AttachTabStrip.
    /// </summary>
    public View? DetachTabStrip()
    {
        if (!NestedMode || !StickyHeader || _tabStrip == null || _nestedLayout == null || _isStripDetached) return null;
        // The placeholder copies the strip's current height so the content border keeps its place;
        // the nested SizeChanged handler keeps it in sync afterwards.
        _tabStripPlaceholder!.HeightRequest = _tabStrip.Height;
        _nestedLayout.Remove(_tabStrip);
        _nestedLayout.Insert(0, _tabStripPlaceholder);
        _tabStripPlaceholder.IsVisible = true;
        _isStripDetached = true;
        // The baseline lives inside the strip, so making it visible draws a bottom edge under the
        // floating strip.
        if (_contentTopBorder != null) { _contentTopBorder.IsVisible = true; _contentTopBorder.Margin = new Thickness(-10, 0, -10, 0); }
        return _tabStrip;
    }

    /// <summary>
    /// Reverses DetachTabStrip. The caller must first take the strip out of wherever it was hosted,
    /// since a view can have only one parent; RemoveStripFromStickyArea does this before calling.
    /// </summary>
    public void AttachTabStrip()
    {
        if (!NestedMode || !StickyHeader || _tabStrip == null || _nestedLayout == null || !_isStripDetached) return;
        _nestedLayout.Remove(_tabStripPlaceholder);
        _nestedLayout.Insert(0, _tabStrip);
        _tabStripPlaceholder!.IsVisible = false;
        _isStripDetached = false;
        if (_contentTopBorder != null) { _contentTopBorder.IsVisible = false; _contentTopBorder.Margin = new Thickness(-10, 0, -10, 0); }
    }

    /// <summary>
    /// Out-of-range indexes are ignored, and the current index is a no-op because of SelectTab's
    /// guard.
    /// </summary>
    public void GoToTab(int index)
    {
        if (index >= 0 && index < _tabBorders.Count) SelectTab(index);
    }

    /// <summary>
    /// Loaded and Unloaded are subscribed once here, and they add and remove the theme subscription
    /// in pairs, so repeated load cycles do not stack handlers.
    /// </summary>
    public TabControl()
    {
        InitializeComponent();
        Loaded += OnSelectionLoaded;
        Unloaded += OnSelectionUnloaded;
    }

    /// <summary>
    /// Marks the control as spotlit and applies the accent stroke before subscribing to theme
    /// changes.
    /// </summary>
    private void OnSelectionLoaded(object? sender, EventArgs e)
    {
        // Apply spotlight correctly when this control becomes the active page.
        _isSpotlit = true;
        ApplySpotlightBorder();

        if (Application.Current != null) Application.Current.RequestedThemeChanged += OnThemeChanged;
    }

    private void OnSelectionUnloaded(object? sender, EventArgs e)
    {
        if (Application.Current != null) Application.Current.RequestedThemeChanged -= OnThemeChanged;

        // In top-level mode the external scroll is released on unload. The host must call
        // AttachExternalScroll again for sticky tracking to resume.
        if (!NestedMode && _contentScroll != null)
        {
            _contentScroll.Scrolled -= OnContentScrolled;
            _contentScroll = null;
        }
    }

    /// <summary>
    /// Updates the baseline colour at once, then recolours every header through a forced
    /// reselection.
    /// </summary>
    private void OnThemeChanged(object? sender, AppThemeChangedEventArgs e)
    {
        UpdateStickyBaselineColor();

        // Persistent native brush colors do not get remapped automatically by DynamicResource.
        // Re-apply the selected tab on theme changes so active tab colors stay aligned.
        if (_selectedIndex >= 0)
        {
            // The reselection is queued on the main thread. Because it goes through SelectTab, it
            // also scrolls to the top and rebuilds sticky state.
            MainThread.BeginInvokeOnMainThread(() =>
            {
                int current = _selectedIndex;
                _selectedIndex = -1;
                SelectTab(current);
            });
        }
    }

    /// <summary>
    /// Strokes the content border, and the selected header's border, with one shared brush so the
    /// two outlines read as one shape. The baseline takes the same colour.
    /// </summary>
    private void ApplySpotlightBorder()
    {
        if (_contentBorder == null) return;

        if (_isSpotlit)
        {
            // Uses the "Primary" resource when it exists and is a Color, otherwise the literal
            // fallback.
            Color activeColor =
                (Application.Current?.Resources.TryGetValue("Primary", out object? primaryObj) ?? false)
                    && primaryObj is Color pc
                ? pc
                : Color.FromArgb("#512BD4");

            if (_spotlitBrush == null)
                _spotlitBrush = new SolidColorBrush(activeColor);
            else
                _spotlitBrush.Color = activeColor;

            _contentBorder.Stroke = _spotlitBrush;
            _contentBorder.StrokeThickness = 2;

            // Runs after SelectTab's colouring loop, so it overrides the selected header's stroke
            // with the spotlight brush.
            if (_selectedIndex >= 0 && _selectedIndex < _tabBorders.Count)
            {
                _tabBorders[_selectedIndex].Stroke = _spotlitBrush;
                _tabBorders[_selectedIndex].StrokeThickness = 2;
            }

            if (_contentTopBorder != null)
                _contentTopBorder.Color = activeColor;
        }
        else
        {
            // Chooses the inactive stroke from the theme flag that SelectTab last stored in
            // _isDark.
            Color inactiveColor = _isDark
                ? Color.FromArgb("#666666")
                : Color.FromArgb("#999999");

            if (_normalBrush == null)
                _normalBrush = new SolidColorBrush(inactiveColor);
            else
                _normalBrush.Color = inactiveColor;

            _contentBorder.Stroke = _normalBrush;
            _contentBorder.StrokeThickness = 2;

            if (_selectedIndex >= 0 && _selectedIndex < _tabBorders.Count)
            {
                _tabBorders[_selectedIndex].Stroke = _normalBrush;
                _tabBorders[_selectedIndex].StrokeThickness = 2;
            }

            if (_contentTopBorder != null)
                _contentTopBorder.Color = inactiveColor;
        }
    }

    /// <summary>
    /// A null or empty Tabs leaves the previous UI in place. Otherwise it unhooks old handlers,
    /// clears all state, builds headers and content views, and picks a layout by mode. It ends by
    /// selecting tab 0, which first resets _selectedIndex to -1 so that selection always applies.
    /// </summary>
    private void BuildTabs()
    {
        IList<TabItem>? tabs = Tabs;
        if (tabs == null || tabs.Count == 0) return;

        // Cleanup event handlers
        if (_tabStrip != null)
        {
            if (_tabStripSizeChangedHandler != null)
                _tabStrip.SizeChanged -= _tabStripSizeChangedHandler;
            if (_tabStripNestedSizeChangedHandler != null)
                _tabStrip.SizeChanged -= _tabStripNestedSizeChangedHandler;
        }
        if (_stickyArea != null && _stickyAreaSizeChangedHandler != null)
            _stickyArea.SizeChanged -= _stickyAreaSizeChangedHandler;

        _tabStripSizeChangedHandler = null;
        _stickyAreaSizeChangedHandler = null;
        _tabStripNestedSizeChangedHandler = null;

        // Reset all state for rebuild
        _tabBorders.Clear();
        _tabLabels.Clear();
        _underlines.Clear();
        _contentViews.Clear();
        _contentFactories.Clear();
        _maxContentWidth = 0;
        _isStripDetached = false;
        _selectedIndex = -1;
        _stickyInnerTabs.Clear();
        _currentlyStickyTabs.Clear();
        _pastInnerTabs.Clear();
        _stickyRows.Clear();
        _tabStripYKey.Clear();
        _contentTopBorder = null;

        // Tab strip row
        _tabStrip = new Grid
        {
            Padding = NestedMode ? new Thickness(10, 6, 10, 0) : new Thickness(6, 6, 6, 0),
            ColumnSpacing = 3,
            VerticalOptions = LayoutOptions.Start
        };

        // Content slot and border
        _contentSlot = new ContentView();
        // Only the bottom corners are rounded, so the border meets the headers' top-rounded
        // corners.
        _contentBorder = new Microsoft.Maui.Controls.Border
        {
            StrokeShape = new Microsoft.Maui.Controls.Shapes.RoundRectangle { CornerRadius = new CornerRadius(0, 0, 6, 6) },
            StrokeThickness = 2,
            Padding = NestedMode ? new Thickness(10) : new Thickness(0),
            Margin = NestedMode ? new Thickness(0, 0, 0, 10) : new Thickness(6, 0, 6, 20),
            Content = _contentSlot
        };

        // Build tab headers
        for (int i = 0; i < tabs.Count; i++)
        {
            // One auto-width column per tab. The star column added after the loop fills the rest,
            // so the strip has Count+1 columns.
            _tabStrip.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });

            // --- Create the label ---
            Label label = new()
            {
                Text = tabs[i].Title,
                HorizontalTextAlignment = TextAlignment.Center,
                Padding = new Thickness(16, 9),
                FontSize = 14
            };

            _tabLabels.Add(label);

            // A 3-unit bar anchored to the bottom of the wrapper over the header border. SelectTab
            // gives it the accent colour on the selected tab.
            BoxView underline = new()
            {
                HeightRequest = 3,
                BackgroundColor = Colors.Transparent,
                VerticalOptions = LayoutOptions.End
            };
            _underlines.Add(underline);
            
            Microsoft.Maui.Controls.Border border = new()
            {
                StrokeShape = new Microsoft.Maui.Controls.Shapes.RoundRectangle { CornerRadius = new CornerRadius(6, 6, 0, 0) },
                StrokeThickness = 2,
                Padding = 0,
                Content = label
            };
            _tabBorders.Add(border);

            // The wrapper stacks the border and the underline in a single cell of that tab's
            // column.
            Grid wrapper = new();
            wrapper.Add(border);
            wrapper.Add(underline);
            Grid.SetColumn(wrapper, i);
            _tabStrip.Children.Add(wrapper);

            // A per-iteration copy, so each tap handler selects its own tab rather than the loop's
            // final value.
            int capturedIndex = i;

            // WinUI: wire a native tap on the label's TextBlock once its handler exists; SelectTab ignores repeated taps on the already selected tab.
            object? nativeTabTapWired = null;
            // HandlerChanged can fire more than once. Comparing with the last wired TextBlock
            // prevents a second subscription, and a new platform view gets its own.
            label.HandlerChanged += (_, _) =>
            {
                if (nativeTabTapWired == label.Handler?.PlatformView)
                {
                    return;
                }

                if (label.Handler?.PlatformView is Microsoft.UI.Xaml.Controls.TextBlock platformText)
                {
                    platformText.Tapped += (_, _) => SelectTab(capturedIndex);
                    nativeTabTapWired = platformText;
                }
            };
            // When a factory exists, the view starts empty and SelectTab creates content on first
            // selection; otherwise the static Content is used at once.
            _contentFactories.Add(tabs[i].ContentFactory);
            ContentView contentView = new ContentView
            {
                Content = tabs[i].ContentFactory == null ? tabs[i].Content : null
            };
            // Ignores zero-width reports and only grows _maxContentWidth, so the slot never
            // shrinks between tabs.
            contentView.SizeChanged += (_, _) =>
            {
                if (contentView.Width <= 0) return;
                if (contentView.Width > _maxContentWidth)
                {
                    _maxContentWidth = contentView.Width;
                    if (_contentSlot != null) _contentSlot.MinimumWidthRequest = _maxContentWidth;
                }
            };
            _contentViews.Add(contentView);
        }

        // The trailing star column lets the headers hug the left side at their natural widths.
        _tabStrip.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Star });

        // WinUI: clear the search lock when the tab strip or content area is tapped.
        // Uses AddHandler TappedEvent handledEventsToo so already-handled taps still clear the lock (we never set Handled).
        object? nativeStripTapWired = null;
        _tabStrip.HandlerChanged += (_, _) =>
        {
            if (nativeStripTapWired == _tabStrip.Handler?.PlatformView)
            {
                return;
            }

            if (_tabStrip.Handler?.PlatformView is Microsoft.UI.Xaml.UIElement native)
            {
                native.AddHandler(Microsoft.UI.Xaml.UIElement.TappedEvent,
                    new Microsoft.UI.Xaml.Input.TappedEventHandler((_, _) =>
                        SpotlightService.Instance.ClearSearchLockOnBackgroundTap()), true);
                nativeStripTapWired = native;
            }
        };

        // Wired the same way as the strip, so taps anywhere in the content area also clear the
        // search lock.
        object? nativeContentBorderTapWired = null;
        _contentBorder.HandlerChanged += (_, _) =>
        {
            if (nativeContentBorderTapWired == _contentBorder.Handler?.PlatformView)
            {
                return;
            }

            if (_contentBorder.Handler?.PlatformView is Microsoft.UI.Xaml.UIElement background)
            {
                background.AddHandler(Microsoft.UI.Xaml.UIElement.TappedEvent,
                    new Microsoft.UI.Xaml.Input.TappedEventHandler((_, _) =>
                        SpotlightService.Instance.ClearSearchLockOnBackgroundTap()), true);
                nativeContentBorderTapWired = background;
            }
        };

        //after this appear border that connects with selected tab
        _contentTopBorder = new Microsoft.Maui.Controls.BoxView
        {
            AutomationId = "ContentTopBorder",
            HeightRequest = 2,
            VerticalOptions = LayoutOptions.Start,
            HorizontalOptions = LayoutOptions.Fill,
            IsVisible = false // initial state
        };

        // The nested sticky mode stacks strip and content so the strip can be detached. Nested
        // non-sticky mode stacks strip, content and baseline. Top-level mode overlays everything
        // in one Grid cell.
        if (NestedMode)
        {
            if (StickyHeader)
            {
                // The placeholder is invisible until detached. The handler keeps its height equal
                // to the strip's while detached, for example if the strip grows taller.
                _tabStripPlaceholder = new BoxView { IsVisible = false, Color = Colors.Transparent };
                _tabStripNestedSizeChangedHandler = (_, _) => { if (_isStripDetached && _tabStripPlaceholder != null) _tabStripPlaceholder.HeightRequest = _tabStrip.Height; };
                _tabStrip.SizeChanged += _tabStripNestedSizeChangedHandler;

                // Row 0 holds the header wrappers, which set no row, and row 1 holds the baseline.
                _tabStrip.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
                _tabStrip.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });

                Grid.SetRow(_contentTopBorder, 1);
                Grid.SetColumnSpan(_contentTopBorder, tabs.Count + 1);
                _contentTopBorder.VerticalOptions = LayoutOptions.Fill;
                _contentTopBorder.HorizontalOptions = LayoutOptions.Fill;
                // Matches the content border's stroke thickness of 2. The -10 side margins run the
                // line over the strip's 10-unit horizontal padding.
                _contentTopBorder.HeightRequest = _contentBorder.StrokeThickness;
                _contentTopBorder.Margin = new Thickness(-10, 0, -10, 0);
                _tabStrip.Add(_contentTopBorder);

                _nestedLayout = new VerticalStackLayout { Spacing = 0 };
                _nestedLayout.Add(_tabStrip);
                _nestedLayout.Add(_contentBorder);
                Content = _nestedLayout;
            }
            else
            {
                VerticalStackLayout layout = new() { Spacing = 0 };
                layout.Add(_tabStrip);
                layout.Add(_contentBorder);
                layout.Add(_contentTopBorder);
                Content = layout;
            }
        }
        else
        {
            // Children are added back to front: content border, sticky area, strip, baseline.
            // UpdateScrollPadding then pushes the lower layers down with top margins.
            _stickyArea = new VerticalStackLayout
            {
                VerticalOptions = LayoutOptions.Start,
                Spacing = 0
            };

            // Sets the baseline colour before the first selection so it is never left at the
            // default.
            UpdateStickyBaselineColor();

            _contentTopBorder.IsVisible = true;

            Grid mainLayout = new()
            {
                Margin = new Thickness(10, 0, 10, 0)
            };

            mainLayout.Add(_contentBorder);
            mainLayout.Add(_stickyArea);
            mainLayout.Add(_tabStrip);
            mainLayout.Add(_contentTopBorder);

            // A height change in the strip moves everything below it, so the margins are
            // recomputed and, when inner tabs are tracked, sticky state is re-evaluated at the
            // current scroll.
            _tabStripSizeChangedHandler = (_, _) =>
            {
                UpdateScrollPadding();
                if (_stickyInnerTabs.Count > 0)
                {
                    double currentScroll = _contentScroll?.ScrollY ?? 0;
                    UpdateInnerStickyState(currentScroll);
                }
            };
            _tabStrip.SizeChanged += _tabStripSizeChangedHandler;

            // Adding or removing sticky rows changes the area's height, and the content must move
            // down or up by the same amount.
            _stickyAreaSizeChangedHandler = (_, _) => UpdateScrollPadding();
            _stickyArea.SizeChanged += _stickyAreaSizeChangedHandler;

            Content = mainLayout;
        }

        // Select first tab
        SelectTab(0);
    }

    
    /// <summary>
    /// Hosts call this to supply the scroller that holds this control. Sticky tracking and
    /// SelectTab's scroll reset both need it.
    /// </summary>
    public void AttachExternalScroll(ScrollView sv)
    {
        _contentScroll = sv;
        sv.Scrolled += OnContentScrolled;
    }

    private void OnContentScrolled(object? sender, ScrolledEventArgs e)
    {
        // Captures the offset, then queues the update on the main thread, because the update moves
        // views between parents.
        double scrollY = e.ScrollY;
        MainThread.BeginInvokeOnMainThread(() => UpdateInnerStickyState(scrollY));
    }

    /// <summary>
    /// Top-level layout only; it returns when there is no sticky area. Example: a strip of height
    /// 40 and a sticky area of 30 give the content and baseline a top margin of 70, and the sticky
    /// area a top margin of 40.
    /// </summary>
    private void UpdateScrollPadding()
    {
        if (_tabStrip == null || _stickyArea == null || _contentBorder == null) return;

        double tabStripHeight = _tabStrip.Height;
        double stickyHeaderHeight = _stickyArea.Height;

        _contentBorder.Margin = new Thickness(6, tabStripHeight + stickyHeaderHeight, 6, 20);
        _stickyArea.Margin = new Thickness(8, tabStripHeight, 8, 0);
        if(_contentTopBorder != null)
            _contentTopBorder.Margin = new Thickness(6, tabStripHeight + stickyHeaderHeight, 6, 0);
    }

    /// <summary>
    /// Does nothing before the first build or for the already selected index. It colours headers,
    /// swaps content, applies the spotlight, resets scroll and resets sticky tracking, then raises
    /// TabSelected.
    /// </summary>
    private void SelectTab(int index)
    {
        if (_tabBorders.Count == 0 || _contentSlot == null || _contentBorder == null || _tabStrip == null) return;
        if (index == _selectedIndex) return;
        _selectedIndex = index;

        // The factory runs once per tab. Its result stays in the cached content view, so later
        // selections reuse it.
        if (_contentViews[index].Content == null && index < _contentFactories.Count && _contentFactories[index] != null)
            _contentViews[index].Content = _contentFactories[index]!.Invoke();

        // Read the accent colour ONCE here so all tab state stays consistent.
        Color activeAccentColor =
            (Application.Current?.Resources.TryGetValue("Primary", out object? accentObj) ?? false)
                && accentObj is Color ac
            ? ac
            : Color.FromArgb("#512BD4");

        // Stored for ApplySpotlightBorder's inactive colour as well as for the choices below.
        _isDark = Application.Current?.RequestedTheme == AppTheme.Dark;

        // The active background comes from PageTintDark or PageTintLight when present. It is
        // shared by the selected header, the slot, the content border and the strip, so they read
        // as one surface.
        Color activeTabBg =
            (Application.Current?.Resources.TryGetValue(_isDark ? "PageTintDark" : "PageTintLight", out object? tintObj) ?? false) && tintObj is Color ttc
            ? ttc
            : (_isDark ? Color.FromArgb("#2A2A2A") : Color.FromArgb("#EFEFEF"));

        _currentTint = activeTabBg;

        // Each colour comes from a resource key chosen by theme, falling back to the literal when
        // the key is missing or not a Color.
        Color inactiveTabBg = _isDark ? Res("TabUnselectedBgDark", Color.FromArgb("#2D2D2D"))       : Res("TabUnselectedBgLight", Color.FromArgb("#D0D0D0"));
        Color strokeSelected   = _isDark ? Res("TabStrokeSelectedDark", Color.FromArgb("#666666"))       : Res("TabStrokeSelectedLight", Color.FromArgb("#999999"));
        Color strokeUnselected = _isDark ? Res("TabStrokeUnselectedDark", Color.FromArgb("#606060"))     : Res("TabStrokeUnselectedLight", Color.FromArgb("#A8A8A8"));

        if (_tabSelectedBrush == null) _tabSelectedBrush = new SolidColorBrush(strokeSelected);
        else _tabSelectedBrush.Color = strokeSelected;

        if (_tabUnselectedBrush == null) _tabUnselectedBrush = new SolidColorBrush(strokeUnselected);
        else _tabUnselectedBrush.Color = strokeUnselected;

        for (int i = 0; i < _tabBorders.Count; i++)
        {
            bool isSelected = i == index;
            _tabBorders[i].BackgroundColor = isSelected ? activeTabBg : inactiveTabBg;
            _tabBorders[i].Stroke = isSelected ? _tabSelectedBrush : _tabUnselectedBrush;
            // Unselected underlines take the selected stroke colour, while only the selected tab
            // gets the accent.
            _underlines[i].BackgroundColor = isSelected ? activeAccentColor : strokeSelected;
            _tabLabels[i].TextColor = isSelected
                ? (_isDark ? Colors.White : Colors.Black)
                : Color.FromArgb("#888888");
            _tabLabels[i].FontAttributes = isSelected ? FontAttributes.Bold : FontAttributes.None;
        }

        _contentSlot.Content = _contentViews[index];

        _contentSlot.BackgroundColor = activeTabBg;
         _contentBorder.BackgroundColor = activeTabBg;
        _tabStrip.BackgroundColor = activeTabBg;
        if (_contentTopBorder != null) _contentTopBorder.Color = strokeSelected;

        // Apply the spotlight border
        ApplySpotlightBorder();

        // The scroll reset is not awaited, so the ScrollY read below may still be the old offset.
        _contentScroll?.ScrollToAsync(0, 0, false);

        // Every inner strip from the previous tab is returned home before searching the new one.
        // AttachTabStrip is a no-op for past tabs whose strip was never detached.
        if (_stickyArea != null)
        {
            foreach (TabControl item in _currentlyStickyTabs) { RemoveStripFromStickyArea(item); item.AttachTabStrip(); }
            foreach (TabControl item in _pastInnerTabs) item.AttachTabStrip();

            _currentlyStickyTabs.Clear();
            _pastInnerTabs.Clear();
            _stickyRows.Clear();
            _tabStripYKey.Clear();
            _stickyInnerTabs.Clear();
            // Searches only the newly selected tab's content, and the search stops descending at
            // each matching TabControl.
            _stickyInnerTabs.AddRange(FindStickyNestedTabs(_contentViews[index]));

            if (_stickyInnerTabs.Count > 0)
                UpdateInnerStickyState(_contentScroll?.ScrollY ?? 0);
        }

        TabSelected?.Invoke(this, index);
    }

    /// <summary>
    /// Sorts each inner tab into one of three zones. Below the top means attached; strip top passed
    /// but body still visible means floating; whole body passed means past. Example: stripY 300 and
    /// height 500 give tabBottom 800, so scrollY 200 attaches, 450 floats and 900 marks it past.
    /// </summary>
    private void UpdateInnerStickyState(double scrollY)
    {
        if (_stickyArea == null || _tabStrip == null || _contentScroll == null) return;

        View? scrollContent = _contentScroll.Content;

        foreach (TabControl innerTab in _stickyInnerTabs)
        {
            // Skips inner tabs that have not been measured yet, since their positions would all
            // read as zero.
            if (innerTab.Height == 0) continue;
            // Once detached, the strip lives elsewhere, so the placeholder's position stands for
            // the strip's original place.
            View? posView = innerTab.StripPositionView;
            if (posView == null) continue;

            // Without scroll content, it falls back to the view's Y within its own parent.
            double stripY = scrollContent != null
                ? GetYRelativeTo(posView, scrollContent)
                : posView.Y;
            double tabBottom = scrollContent != null
                ? GetYRelativeTo(innerTab, scrollContent) + innerTab.Height
                : stripY + innerTab.Height;

            bool isCurrentlySticky = _currentlyStickyTabs.Contains(innerTab);
            bool isPast = _pastInnerTabs.Contains(innerTab);

            if (tabBottom <= scrollY)
            {
                if (!isPast)
                {
                    // A strip that was floating leaves the sticky area but stays detached, with
                    // its placeholder holding the gap.
                    if (isCurrentlySticky)
                    {
                        RemoveStripFromStickyArea(innerTab);
                        _currentlyStickyTabs.Remove(innerTab);
                        UpdateScrollPadding();
                    }
                    _pastInnerTabs.Add(innerTab);
                }
            }
            else if (stripY <= scrollY)
            {
                if (isPast)
                {
                    _pastInnerTabs.Remove(innerTab);
                    // Scrolling back up from past may find the strip still detached from an
                    // earlier float, so the existing strip is reused instead of detaching again.
                    View? stripToShow = innerTab.IsStripDetached ? innerTab.TabStrip : innerTab.DetachTabStrip();
                    if (stripToShow != null)
                    {
                        AddStripToStickyArea(innerTab, stripToShow, stripY);
                        _currentlyStickyTabs.Add(innerTab);
                        UpdateScrollPadding();
                    }
                }
                else if (!isCurrentlySticky)
                {
                    View? strip = innerTab.DetachTabStrip();
                    if (strip != null)
                    {
                        AddStripToStickyArea(innerTab, strip, stripY);
                        _currentlyStickyTabs.Add(innerTab);
                        UpdateScrollPadding();
                    }
                }
            }
            else
            {
                // Fully back below the top: the strip returns into the inner tab's own layout, and
                // the margins shrink with the sticky area.
                if (isPast)
                {
                    _pastInnerTabs.Remove(innerTab);
                    innerTab.AttachTabStrip();
                    UpdateScrollPadding();
                }
                else if (isCurrentlySticky)
                {
                    RemoveStripFromStickyArea(innerTab);
                    innerTab.AttachTabStrip();
                    _currentlyStickyTabs.Remove(innerTab);
                    UpdateScrollPadding();
                }
            }
        }
    }

    /// <summary>
    /// Inserts a detached inner tab strip into the sticky area at the correct scroll row.
    /// The sticky headers stack in document order, so inner tabs float at the position
    /// where they originally appeared in the scroll content regardless of nesting depth.
    /// </summary>
    private void AddStripToStickyArea(TabControl innerTab, View strip, double stripY)
    {
        // Places a detached strip in the sticky row for its rounded Y, creating and inserting that
        // row in key order when it is new.
        if (_stickyArea == null) return;

        View? scrollContent = _contentScroll?.Content;
        double absX = scrollContent != null
            ? GetXRelativeTo(innerTab, scrollContent)
            : 0;

        // Lines the floating strip up with the inner tab's horizontal position less 2, never below
        // 0. An X of 30 gives an indent of 28, and an X of 1 gives 0.
        double indent = Math.Max(0, absX - 2);

        // Match the outer sticky-strip colour (chrome layer) so the row reads as the local tint, not a foreground tab row.
        strip.BackgroundColor = _currentTint;
        strip.HorizontalOptions = LayoutOptions.Start;
        // Fixes the width to the inner tab's width so the floating strip keeps the width it had in
        // place.
        strip.WidthRequest = innerTab.Width;
        strip.Margin = new Thickness(indent, 0, 0, 0);

        // One Grid per sticky-strip row avoids stacked Y collisions when multiple nested indents float together.
        int yKey = (int)Math.Round(stripY);
        _tabStripYKey[innerTab] = yKey;

        if (!_stickyRows.TryGetValue(yKey, out Grid? stickyRow))
        {
            stickyRow = new Grid();
            _stickyRows[yKey] = stickyRow;

            // The new key is already in the dictionary, so counting smaller keys gives its slot
            // among existing rows. With rows at 100 and 300, a new row at 200 goes to index 1.
            int insertIndex = _stickyRows.Keys.Count(k => k < yKey);
            if (insertIndex >= _stickyArea.Children.Count)
                _stickyArea.Children.Add(stickyRow);
            else
                _stickyArea.Children.Insert(insertIndex, stickyRow);
        }

        // Strips sharing a row overlap in the same Grid cell and are kept apart only by their left
        // margins.
        stickyRow.Children.Add(strip);
    }

    private void RemoveStripFromStickyArea(TabControl innerTab)
    {
        // Strips never registered through AddStripToStickyArea are ignored.
        if (!_tabStripYKey.TryGetValue(innerTab, out int yKey)) return;
        _tabStripYKey.Remove(innerTab);

        if (!_stickyRows.TryGetValue(yKey, out Grid? stickyRow)) return;

        // Restores the layout values changed on insertion; a WidthRequest of -1 clears the fixed
        // width.
        View? strip = innerTab.TabStrip;
        if (strip != null)
        {
            stickyRow.Children.Remove(strip);
            strip.HorizontalOptions = LayoutOptions.Fill;
            strip.WidthRequest = -1;
            strip.Margin = Microsoft.Maui.Thickness.Zero;
        }

        // An empty row is removed, so the sticky area shrinks and its SizeChanged handler
        // recomputes the margins.
        if (stickyRow.Children.Count == 0)
        {
            _stickyArea?.Children.Remove(stickyRow);
            _stickyRows.Remove(yKey);
        }
    }

    /// <summary>
    /// Looks up an application resource and returns it only when it is a Color, otherwise the
    /// fallback.
    /// </summary>
    private static Color Res(string key, Color fallback) =>
        (Application.Current?.Resources.TryGetValue(key, out object? v) ?? false) && v is Color c ? c : fallback;

    /// <summary>
    /// Colours the baseline with the theme's selected-stroke resource or its fallback. It does
    /// nothing until the baseline exists.
    /// </summary>
    private void UpdateStickyBaselineColor()
    {
        if (Application.Current?.RequestedTheme == AppTheme.Dark)
        {
            if (_contentTopBorder != null)
                _contentTopBorder.Color = Res("TabStrokeSelectedDark", Color.FromArgb("#666666"));

        }
        else
        {
            if (_contentTopBorder != null)
                _contentTopBorder.Color = Res("TabStrokeSelectedLight", Color.FromArgb("#999999"));
        }
    }

    /// <summary>
    /// Depth-first search that yields the first nested sticky TabControl on each branch. It
    /// descends through Layout children, ContentView content and Border content, and a view of any
    /// other kind ends that branch.
    /// </summary>
    private static IEnumerable<TabControl> FindStickyNestedTabs(View? root)
    {
        if (root is TabControl tc && tc.NestedMode && tc.StickyHeader)
        {
            yield return tc;
            yield break;
        }
        if (root is Layout layout)
        {
            foreach (View child in layout.Children.OfType<View>())
                foreach (TabControl found in FindStickyNestedTabs(child))
                    yield return found;
        }
        else if (root is ContentView cv && cv.Content != null)
        {
            foreach (TabControl found in FindStickyNestedTabs(cv.Content))
                yield return found;
        }
        else if (root is Microsoft.Maui.Controls.Border border && border.Content != null)
        {
            foreach (TabControl found in FindStickyNestedTabs(border.Content))
                yield return found;
        }
    }

    // Walk up the visual-element tree from view until we reach ancestor, accumulating X/Y.
    private static double GetXRelativeTo(View? view, View ancestor)
    {
        double x = 0;
        Microsoft.Maui.Controls.Element? element = view;
        while (element != null && element != ancestor)
        {
            if (element is VisualElement ve) x += ve.X;
            element = element.Parent;
        }
        return x;
    }

    /// <summary>
    /// Same walk for Y. With the scroll content as ancestor, the result is in content coordinates
    /// and compares directly with ScrollY.
    /// </summary>
    private static double GetYRelativeTo(View? view, View ancestor)
    {
        double y = 0;
        Microsoft.Maui.Controls.Element? element = view;
        while (element != null && element != ancestor)
        {
            if (element is VisualElement ve) y += ve.Y;
            element = element.Parent;
        }
        return y;
    }
}
