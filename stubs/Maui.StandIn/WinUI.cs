// Stand-in for WinUI 3 (Microsoft.UI.Xaml) and the Windows SDK types the library touches: native elements
// with their routed Tapped/Pointer events, ComboBox drop-down state, the window handle, the UI dispatcher
// queue and the folder picker, which answers with the folder the person picks.
using Microsoft.Maui;

namespace Microsoft.UI.Xaml
{
    public readonly struct Thickness(double left, double top, double right, double bottom)
    {
        public Thickness(double uniform) : this(uniform, uniform, uniform, uniform) { }
        public double Left { get; } = left;
        public double Top { get; } = top;
        public double Right { get; } = right;
        public double Bottom { get; } = bottom;
    }

    public sealed class RoutedEvent { }

    public class UIElement
    {
        public static RoutedEvent TappedEvent { get; } = new();
        public static RoutedEvent PointerPressedEvent { get; } = new();
        readonly List<(RoutedEvent Event, Delegate Handler)> _handlers = [];

        public event Input.TappedEventHandler? Tapped;
        public event Input.PointerEventHandler? PointerEntered;
        public event Input.PointerEventHandler? PointerExited;

        /// <summary>
        /// handledEventsToo is ignored, and these args carry no Handled flag, so every added
        /// handler runs; in WinUI the flag decides whether a handler still runs after an earlier
        /// one marked the event handled.
        /// </summary>
        public void AddHandler(RoutedEvent routedEvent, object handler, bool handledEventsToo) => _handlers.Add((routedEvent, (Delegate)handler));

        IEnumerable<T> Handlers<T>(RoutedEvent e) => _handlers.Where(h => h.Event == e).Select(h => h.Handler).OfType<T>();

        internal void RaiseTapped()
        {
            var args = new Input.TappedRoutedEventArgs();
            Tapped?.Invoke(this, args);
            foreach (var h in Handlers<Input.TappedEventHandler>(TappedEvent).ToList()) h(this, args);
        }

        internal void RaisePointerPressed()
        {
            foreach (var h in Handlers<Input.PointerEventHandler>(PointerPressedEvent).ToList()) h(this, new Input.PointerRoutedEventArgs());
        }

        internal void RaisePointerEntered() => PointerEntered?.Invoke(this, new Input.PointerRoutedEventArgs());
        internal void RaisePointerExited() => PointerExited?.Invoke(this, new Input.PointerRoutedEventArgs());
    }

    public class FrameworkElement : UIElement
    {
        public double MinHeight { get; set; }
        public double MinWidth { get; set; }
        public double Height { get; set; } = double.NaN;
        public double Width { get; set; } = double.NaN;
        public Dictionary<object, object> Resources { get; } = [];
        public Dispatching.DispatcherQueue DispatcherQueue { get; } = new();
    }

    public sealed class Window(IntPtr handle)
    {
        internal IntPtr Handle { get; } = handle;
    }
}

namespace Microsoft.UI.Xaml.Controls
{
    public class Panel : FrameworkElement { }
    public class TextBlock : FrameworkElement { }

    public class Control : FrameworkElement
    {
        public Thickness Padding { get; set; }
        public bool IsEnabled { get; set; } = true;
        public bool UseSystemFocusVisuals { get; set; } = true;
    }

    public class TextBox : Control
    {
        public bool IsReadOnly { get; set; }
    }

    public class Button : Control { }
    public class CheckBox : Control { }

    public class ComboBox : Control
    {
        bool _open;
        public event EventHandler<object>? DropDownOpened;
        public event EventHandler<object>? DropDownClosed;

        public bool IsDropDownOpen
        {
            get => _open;
            set
            {
                if (_open == value) return;
                _open = value;
                (value ? DropDownOpened : DropDownClosed)?.Invoke(this, this);
            }
        }
    }
}

namespace Microsoft.UI.Xaml.Input
{
    public delegate void TappedEventHandler(object sender, TappedRoutedEventArgs e);
    public delegate void PointerEventHandler(object sender, PointerRoutedEventArgs e);
    public sealed class TappedRoutedEventArgs : EventArgs { }
    public sealed class PointerRoutedEventArgs : EventArgs { }
}

namespace Microsoft.UI.Xaml.Media
{
    public class SolidColorBrush(Windows.UI.Color color)
    {
        public Windows.UI.Color Color { get; set; } = color;
    }
}

namespace Microsoft.UI
{
    public static class Colors
    {
        public static Windows.UI.Color Transparent => Windows.UI.Color.FromArgb(0, 255, 255, 255);
    }
}

namespace Microsoft.UI.Dispatching
{
    public enum DispatcherQueuePriority { Low = -10, Normal = 0, High = 10 }
    public delegate void DispatcherQueueHandler();

    /// <summary>The UI thread's queue, shared with MainThread.</summary>
    public sealed class DispatcherQueue
    {
        /// <summary>
        /// The priority is ignored and true is always returned; WinUI orders callbacks by priority
        /// and returns false once the queue is shutting down.
        /// </summary>
        public bool TryEnqueue(DispatcherQueuePriority priority, DispatcherQueueHandler callback)
        {
            Maui.ApplicationModel.MainThread.BeginInvokeOnMainThread(() => callback());
            return true;
        }
    }
}

namespace Windows.UI
{
    public readonly record struct Color(byte A, byte R, byte G, byte B)
    {
        public static Color FromArgb(byte a, byte r, byte g, byte b) => new(a, r, g, b);
    }
}

namespace Windows.Storage
{
    public sealed class StorageFolder(string path)
    {
        public string Path { get; } = path;
    }
}

namespace Windows.Storage.Pickers
{
    public enum PickerLocationId { DocumentsLibrary, ComputerFolder, Desktop, Downloads }

    /// <summary>As on WinUI 3 desktop, it must be initialised with the owner window's handle before it opens.</summary>
    public sealed class FolderPicker
    {
        public PickerLocationId SuggestedStartLocation { get; set; }
        public IList<string> FileTypeFilter { get; } = new List<string>();
        public IntPtr WindowHandle { get; internal set; }

        /// <summary>
        /// No dialog is shown: the answer is whatever Person.TakePick yields, returned as an
        /// already completed Task rather than WinUI's IAsyncOperation.
        /// </summary>
        public Task<StorageFolder?> PickSingleFolderAsync()
        {
            if (WindowHandle == IntPtr.Zero) throw new InvalidOperationException("The folder picker has no owner window.");
            Person.LastPicker = this;
            return Task.FromResult(Person.TakePick() is { } path ? new StorageFolder(path) : null);
        }
    }
}

namespace WinRT
{
    public static class CastExtensions
    {
        public static T As<T>(this object value) => (T)value;
    }
}

namespace WinRT.Interop
{
    public static class WindowNative
    {
        public static IntPtr GetWindowHandle(object window) => ((Microsoft.UI.Xaml.Window)window).Handle;
    }

    public static class InitializeWithWindow
    {
        /// <summary>
        /// Only a FolderPicker takes the handle here, and any other target is silently ignored;
        /// WinUI initialises any object that supports IInitializeWithWindow.
        /// </summary>
        public static void Initialize(object target, IntPtr hwnd)
        {
            if (target is Windows.Storage.Pickers.FolderPicker picker) picker.WindowHandle = hwnd;
        }
    }
}
