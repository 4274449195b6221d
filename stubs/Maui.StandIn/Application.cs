// Stand-in for MAUI's Application, Window, Page and ResourceDictionary: application resources and theme,
// windows opened on the stand-in platform, and alerts recorded where the host can read them.
using Microsoft.Maui.ApplicationModel;
using Microsoft.Maui.Graphics;

namespace Microsoft.Maui.Controls;

public class Application : Element
{
    readonly List<Window> _windows = [];
    AppTheme _userAppTheme;

    public Application() => Current = this;

    public static Application? Current { get; set; }
    public ResourceDictionary Resources { get; set; } = new();
    public IReadOnlyList<Window> Windows => _windows;
    /// <summary>
    /// With no user theme set, this stub reports Light, while MAUI falls back to the operating
    /// system's theme.
    /// </summary>
    public AppTheme RequestedTheme => _userAppTheme == AppTheme.Unspecified ? AppTheme.Light : _userAppTheme;
    public event EventHandler<AppThemeChangedEventArgs>? RequestedThemeChanged;

    public AppTheme UserAppTheme
    {
        get => _userAppTheme;
        set
        {
            var before = RequestedTheme;
            _userAppTheme = value;
            if (RequestedTheme != before) RequestedThemeChanged?.Invoke(this, new AppThemeChangedEventArgs(RequestedTheme));
        }
    }

    /// <summary>Opens the window on the stand-in platform: handlers, one layout pass, then Loaded.</summary>
    public void OpenWindow(Window window)
    {
        _windows.Add(window);
        window.Parent = this;
        Platform.Open(window);
    }

    public void CloseWindow(Window window)
    {
        Platform.Close(window);
        _windows.Remove(window);
    }
}

public sealed class AppThemeChangedEventArgs(AppTheme appTheme) : EventArgs
{
    public AppTheme RequestedTheme { get; } = appTheme;
}

public class Window : Element
{
    public const double DefaultWidth = 1280, DefaultHeight = 800;
    Page? _page;
    bool _layingOut, _layoutAgain;

    public Window() { }
    public Window(Page page) => Page = page;

    public Page? Page
    {
        get => _page;
        set => Reparent(_page, _page = value);
    }

    internal bool IsOpen { get; set; }
    internal override IEnumerable<Element> VisualChildren => _page is null ? [] : [_page];

    /// <summary>Lays the page out at the window's size; a change made while laying out asks for another pass.</summary>
    internal void RequestLayout()
    {
        if (_layingOut) { _layoutAgain = true; return; }
        _layingOut = true;
        try
        {
            for (var pass = 0; pass < 20 && _page is not null; pass++)
            {
                _layoutAgain = false;
                // Each pass arranges the page at the fixed DefaultWidth by DefaultHeight, while in
                // MAUI the page takes the platform window's actual size.
                _page.Arrange(new Rect(0, 0, DefaultWidth, DefaultHeight));
                if (!_layoutAgain) break;
            }
        }
        finally { _layingOut = false; }
    }
}

public class Page : VisualElement
{
    public List<(string Title, string Message)> DisplayedAlerts { get; } = [];

    /// <summary>
    /// The alert is only recorded and the returned task is already complete, while MAUI shows a
    /// dialog and completes the task once it is dismissed.
    /// </summary>
    public Task DisplayAlertAsync(string title, string message, string cancel)
    {
        DisplayedAlerts.Add((title, message));
        return Task.CompletedTask;
    }
}

[ContentProperty(nameof(Content))]
public class ContentPage : Page
{
    View? _content;

    public View? Content
    {
        get => _content;
        set { Reparent(_content, _content = value); Window?.RequestLayout(); }
    }

    internal override IEnumerable<Element> VisualChildren => _content is null ? [] : [_content];

    internal override void ArrangeContent(double width, double height)
    {
        if (_content is not null) ArrangeIn(_content, new Rect(0, 0, width, height));
    }
}

public class ResourceDictionary
{
    readonly Dictionary<string, object> _own = [];
    public ICollection<ResourceDictionary> MergedDictionaries { get; } = new List<ResourceDictionary>();

    public bool TryGetValue(string key, out object value)
    {
        if (_own.TryGetValue(key, out value!)) return true;
        foreach (var merged in MergedDictionaries.Reverse())
            if (merged.TryGetValue(key, out value)) return true;
        return false;
    }

    public object this[string key]
    {
        get => TryGetValue(key, out var value) ? value : throw new KeyNotFoundException(key);
        set => _own[key] = value;
    }

    public void Add(string key, object value) => _own.Add(key, value);
}
