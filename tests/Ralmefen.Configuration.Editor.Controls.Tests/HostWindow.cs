using Ralmefen.Configuration.Editor.Controls.Themes;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Ralmefen.Configuration.Editor.Controls.Tests;

/// <summary>Does the host's part: an application with the library's theme merged, and a window whose page holds the views.</summary>
public sealed class HostWindow : IDisposable
{
    public Application App { get; } = new();
    public Window Window { get; } = new();
    public ContentPage Page { get; } = new();

    /// <summary>
    /// Controls look up their styles in the theme, so it is merged before any view is opened.
    /// </summary>
    public HostWindow() => App.Resources.MergedDictionaries.Add(new ControlsTheme());

    /// <summary>Opens the window with the views stacked on its page.</summary>
    public void Open(params View[] views)
    {
        var stack = new VerticalStackLayout { Spacing = 10 };
        foreach (var view in views) stack.Add(view);
        Page.Content = stack;
        Window.Page = Page;
        App.OpenWindow(Window);
    }

    public void Dispose()
    {
        // Only a window that was opened is closed, so disposing an unopened host does nothing.
        if (Window.Window is not null) App.CloseWindow(Window);
    }
}
