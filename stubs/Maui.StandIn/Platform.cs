// Stand-in for the WinUI platform that MAUI runs on: it gives each view a handler with its stand-in WinUI
// element, lays windows out, raises Loaded/Unloaded, runs the UI thread's queue (MainThread), and answers
// the file and folder pickers; Person raises a person's acts on views and their native elements.
using Microsoft.Maui.ApplicationModel;
using Microsoft.Maui.Controls;
using Microsoft.Maui.Storage;
using WinUI = Microsoft.UI.Xaml;

namespace Microsoft.Maui.Controls
{
    internal static class Platform
    {
        static long _nextWindowHandle = 0x10000;

        internal static void Open(Window window)
        {
            window.IsOpen = true;
            window.SetHandler(new ElementHandler(new WinUI.Window(new IntPtr(++_nextWindowHandle))));
            Show(window);
            MainThread.Pump();
        }

        internal static void Close(Window window)
        {
            Hide(window);
            window.IsOpen = false;
            Person.Reset();
        }

        internal static void OnParentChanged(Element element, bool wasShown)
        {
            var window = element.Window;
            if (window is not null && !wasShown) Show(element);
            else if (window is null && wasShown) Hide(element);
        }

        /// <summary>Taken off the screen: focus leaves it, then Unloaded, children first.</summary>
        static void Hide(Element root)
        {
            foreach (var e in Subtree(root).OfType<VisualElement>().Reverse())
            {
                e.Unfocus();
                e.RaiseUnloaded();
            }
        }

        /// <summary>Handlers for whatever lacks one, a layout pass, then Loaded, parents first.</summary>
        static void Show(Element root)
        {
            var elements = Subtree(root).ToList();
            foreach (var e in elements.OfType<VisualElement>().Where(e => e.Handler is null))
                e.SetHandler(new ElementHandler(NativeFor(e)));
            root.Window!.RequestLayout();
            foreach (var e in elements.OfType<VisualElement>()) e.RaiseLoaded();
        }

        internal static IEnumerable<Element> Subtree(Element root) => root.VisualChildren.SelectMany(Subtree).Prepend(root);

        static object NativeFor(VisualElement view) => view switch
        {
            Entry => new WinUI.Controls.TextBox(),
            Label => new WinUI.Controls.TextBlock(),
            Picker => new WinUI.Controls.ComboBox(),
            Button => new WinUI.Controls.Button(),
            CheckBox => new WinUI.Controls.CheckBox(),
            _ => new WinUI.Controls.Panel(),
        };
    }
}

namespace Microsoft.Maui.ApplicationModel
{
    public enum AppTheme { Unspecified, Light, Dark }

    /// <summary>The UI thread's queue: work posted from any thread runs when the UI thread next pumps.</summary>
    public static class MainThread
    {
        static readonly System.Collections.Concurrent.ConcurrentQueue<Action> Queue = new();

        public static void BeginInvokeOnMainThread(Action action) => Queue.Enqueue(action);

        internal static void Pump()
        {
            while (Queue.TryDequeue(out var action)) action();
        }
    }
}

namespace Microsoft.Maui.Storage
{
    public class PickOptions
    {
        public string? PickerTitle { get; set; }
        public FilePickerFileType? FileTypes { get; set; }
    }

    public class FilePickerFileType(IDictionary<Devices.DevicePlatform, IEnumerable<string>> fileTypes)
    {
        public IEnumerable<string> Value => fileTypes.TryGetValue(Devices.DevicePlatform.WinUI, out var types) ? types : [];
    }

    public class FileResult(string fullPath)
    {
        public string FullPath { get; } = fullPath;
        public string FileName => Path.GetFileName(FullPath);
    }

    /// <summary>Answers with the file the person picks (handed to Person.WillPick beforehand), or null for a cancel.</summary>
    public static class FilePicker
    {
        public static Task<FileResult?> PickAsync(PickOptions? options = null)
        {
            Person.LastPicker = options;
            return Task.FromResult(Person.TakePick() is { } path ? new FileResult(path) : null);
        }
    }
}

namespace Microsoft.Maui.Devices
{
    public readonly record struct DevicePlatform(string Name)
    {
        public static DevicePlatform WinUI { get; } = new("WinUI");
    }
}

namespace Microsoft.Maui
{
    /// <summary>A person at the stand-in platform: taps, hovers, types, clicks, picks and scrolls, as on WinUI.
    /// Each act ends by running the UI thread's queued work.</summary>
    public static class Person
    {
        static List<View> _hovered = [];
        static string? _nextPick;

        /// <summary>The options or picker the last file or folder dialog was opened with.</summary>
        public static object? LastPicker { get; internal set; }

        /// <summary>The path the person will choose in the next file or folder dialog; null cancels it.</summary>
        public static void WillPick(string? path) => _nextPick = path;

        internal static string? TakePick()
        {
            var path = _nextPick;
            _nextPick = null;
            return path;
        }

        internal static void Reset() => _hovered = [];

        static IEnumerable<View> Chain(Element? e)
        {
            for (; e is not null; e = e.Parent)
                if (e is View v) yield return v;
        }

        static WinUI.UIElement? Native(View v) => v.Handler?.PlatformView as WinUI.UIElement;

        /// <summary>Moves the pointer onto a view (or off all, with null): exits what it left, enters what it reached.</summary>
        public static void PointTo(View? view)
        {
            var now = Chain(view).ToList();
            foreach (var left in _hovered.Except(now))
            {
                foreach (var g in left.GestureRecognizers.OfType<PointerGestureRecognizer>()) g.SendPointerExited(left);
                Native(left)?.RaisePointerExited();
            }
            foreach (var reached in Enumerable.Reverse(now).Except(_hovered))
            {
                foreach (var g in reached.GestureRecognizers.OfType<PointerGestureRecognizer>()) g.SendPointerEntered(reached);
                Native(reached)?.RaisePointerEntered();
            }
            _hovered = now;
            Pump();
        }

        /// <summary>Taps a view: the tap reaches it and each view around it, tap recognizers and native Tapped alike.</summary>
        public static void Tap(View view)
        {
            foreach (var v in Chain(view).ToList())
            {
                foreach (var g in v.GestureRecognizers.OfType<TapGestureRecognizer>().ToList()) g.SendTapped(v);
                Native(v)?.RaiseTapped();
            }
            Pump();
        }

        /// <summary>Clicks into a view: it takes focus; a button is clicked, a check box toggled. A disabled view takes no input.</summary>
        public static void Click(View view)
        {
            if (!view.IsEnabled) return;
            view.Focus();
            Native(view)?.RaisePointerPressed();
            if (view is Button button) button.SendClicked();
            if (view is CheckBox box) box.IsChecked = !box.IsChecked;
            Pump();
        }

        /// <summary>Types into an entry, one keystroke at a time, after focusing it.</summary>
        public static void Type(InputView entry, string text)
        {
            entry.Focus();
            foreach (var c in text) entry.Text += c;
            Pump();
        }

        /// <summary>Pastes text over an entry's content in one change.</summary>
        public static void Paste(InputView entry, string text)
        {
            entry.Focus();
            entry.Text = text;
            Pump();
        }

        public static void PressReturn(Entry entry)
        {
            entry.SendCompleted();
            Pump();
        }

        /// <summary>Opens a picker's drop-down, chooses the item at the index and closes it.</summary>
        public static void Pick(Picker picker, int index)
        {
            picker.Focus();
            var combo = picker.Handler?.PlatformView as WinUI.Controls.ComboBox;
            combo?.RaisePointerPressed();
            if (combo is not null) combo.IsDropDownOpen = true;
            picker.SelectedIndex = index;
            if (combo is not null) combo.IsDropDownOpen = false;
            Pump();
        }

        public static void Scroll(ScrollView scrollView, double y)
        {
            scrollView.ScrollToAsync(0, y, false);
            Pump();
        }

        /// <summary>Runs the UI thread's queued work.</summary>
        public static void Pump() => ApplicationModel.MainThread.Pump();

        /// <summary>Runs the UI thread's queue until the condition holds or the time runs out.</summary>
        public static bool WaitUntil(Func<bool> condition, int milliseconds = 10000)
        {
            var until = DateTime.UtcNow.AddMilliseconds(milliseconds);
            while (true)
            {
                Pump();
                if (condition()) return true;
                if (DateTime.UtcNow > until) return false;
                Thread.Sleep(10);
            }
        }
    }
}
