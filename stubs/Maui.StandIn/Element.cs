// Stand-in for MAUI's element tree: Element, VisualElement and View (parent, binding-context inheritance,
// name scopes, handlers, focus, size and the Loaded/Unloaded/SizeChanged events), and the core interfaces.
using Microsoft.Maui.Graphics;

namespace Microsoft.Maui
{
    /// <summary>
    /// These interfaces are nearly empty here, declaring only PlatformView and GetVisualChildren,
    /// whereas MAUI's carry the full element, view and handler contracts.
    /// </summary>
    public interface IElement { }
    public interface IView : IElement { }
    public interface IElementHandler
    {
        object? PlatformView { get; }
    }
    public interface IVisualTreeElement
    {
        IReadOnlyList<IVisualTreeElement> GetVisualChildren();
    }

    /// <summary>The handler the stand-in platform gives an element: it pairs it with its stand-in WinUI object.</summary>
    public sealed class ElementHandler(object platformView) : IElementHandler
    {
        public object? PlatformView { get; } = platformView;
    }
}

namespace Microsoft.Maui.Controls
{
    public class Element : BindableObject, IElement, IVisualTreeElement
    {
        Element? _parent;
        internal Dictionary<string, object>? NameScope;

        public string? AutomationId { get; set; }
        public IElementHandler? Handler { get; private set; }
        public event EventHandler? HandlerChanged;

        public Element? Parent
        {
            get => _parent;
            set
            {
                if (_parent == value) return;
                var wasShown = Window is not null;
                _parent = value;
                InheritBindingContext(value?.BindingContext);
                Platform.OnParentChanged(this, wasShown);
            }
        }

        /// <summary>The open window this element is shown in, if any.</summary>
        public Window? Window
        {
            // A Window ancestor that is not open gives null here, so elements of a page in a
            // window not yet opened report no window; MAUI's property gives the ancestor Window
            // either way.
            get
            {
                for (Element? e = this; e is not null; e = e.Parent)
                    if (e is Window window) return window.IsOpen ? window : null;
                return null;
            }
        }

        internal void Reparent(Element? old, Element? @new)
        {
            if (old is not null && old.Parent == this) old.Parent = null;
            if (@new is not null) @new.Parent = this;
        }

        internal void SetHandler(IElementHandler handler)
        {
            Handler = handler;
            HandlerChanged?.Invoke(this, EventArgs.Empty);
        }

        /// <summary>The views below this one, as laid out.</summary>
        internal virtual IEnumerable<Element> VisualChildren => [];

        /// <summary>Everything that inherits this element's binding context.</summary>
        internal virtual IEnumerable<Element> LogicalChildren => VisualChildren;

        public IReadOnlyList<IVisualTreeElement> GetVisualChildren() => VisualChildren.ToList();

        public T FindByName<T>(string name) => (T)FindByName(name)!;

        public object? FindByName(string name)
        {
            for (Element? e = this; e is not null; e = e.Parent)
                if (e.NameScope?.TryGetValue(name, out var found) == true) return found;
            return null;
        }

        protected override void OnBindingContextChanged()
        {
            base.OnBindingContextChanged();
            foreach (var child in LogicalChildren) child.InheritBindingContext(BindingContext);
        }

        static readonly HashSet<string> LayoutProperties =
        [
            "Text", "FormattedText", "FontSize", "FontAttributes", "IsVisible", "WidthRequest", "HeightRequest",
            "MinimumWidthRequest", "MinimumHeightRequest", "Margin", "Padding", "Spacing", "RowSpacing", "ColumnSpacing",
            "Content", "Row", "Column", "RowSpan", "ColumnSpan", "Placeholder", "ItemsSource", "SelectedIndex",
        ];

        /// <summary>
        /// A change to any property named in the list above, on an element inside an open window,
        /// lays the whole window out again at once; MAUI instead invalidates measure and lets the
        /// platform lay out on a later pass.
        /// </summary>
        internal static void OnLayoutPropertyChanged(BindableObject bindable, string? propertyName)
        {
            if (bindable is Element element && propertyName is not null && LayoutProperties.Contains(propertyName))
                element.Window?.RequestLayout();
        }
    }

    public class VisualElement : Element
    {
        public static readonly BindableProperty IsVisibleProperty = BindableProperty.Create(nameof(IsVisible), typeof(bool), typeof(VisualElement), true);
        public static readonly BindableProperty IsEnabledProperty = BindableProperty.Create(nameof(IsEnabled), typeof(bool), typeof(VisualElement), true);
        public static readonly BindableProperty OpacityProperty = BindableProperty.Create(nameof(Opacity), typeof(double), typeof(VisualElement), 1d);
        public static readonly BindableProperty BackgroundColorProperty = BindableProperty.Create(nameof(BackgroundColor), typeof(Color), typeof(VisualElement));
        public static readonly BindableProperty WidthRequestProperty = BindableProperty.Create(nameof(WidthRequest), typeof(double), typeof(VisualElement), -1d);
        public static readonly BindableProperty HeightRequestProperty = BindableProperty.Create(nameof(HeightRequest), typeof(double), typeof(VisualElement), -1d);
        public static readonly BindableProperty MinimumWidthRequestProperty = BindableProperty.Create(nameof(MinimumWidthRequest), typeof(double), typeof(VisualElement), -1d);
        public static readonly BindableProperty MinimumHeightRequestProperty = BindableProperty.Create(nameof(MinimumHeightRequest), typeof(double), typeof(VisualElement), -1d);
        public static readonly BindableProperty InputTransparentProperty = BindableProperty.Create(nameof(InputTransparent), typeof(bool), typeof(VisualElement), false);
        public static readonly BindableProperty ShadowProperty = BindableProperty.Create(nameof(Shadow), typeof(Shadow), typeof(VisualElement));
        public static readonly BindableProperty IsFocusedProperty = BindableProperty.Create(nameof(IsFocused), typeof(bool), typeof(VisualElement), false);

        /// <summary>
        /// Focus is tracked by this one static field for the whole process, across every window,
        /// while in MAUI the platform decides which element has focus.
        /// </summary>
        static VisualElement? _focused;

        public bool IsVisible { get => (bool)GetValue(IsVisibleProperty); set => SetValue(IsVisibleProperty, value); }
        public bool IsEnabled { get => (bool)GetValue(IsEnabledProperty); set => SetValue(IsEnabledProperty, value); }
        public double Opacity { get => (double)GetValue(OpacityProperty); set => SetValue(OpacityProperty, value); }
        public Color BackgroundColor { get => (Color)GetValue(BackgroundColorProperty); set => SetValue(BackgroundColorProperty, value); }
        public double WidthRequest { get => (double)GetValue(WidthRequestProperty); set => SetValue(WidthRequestProperty, value); }
        public double HeightRequest { get => (double)GetValue(HeightRequestProperty); set => SetValue(HeightRequestProperty, value); }
        public double MinimumWidthRequest { get => (double)GetValue(MinimumWidthRequestProperty); set => SetValue(MinimumWidthRequestProperty, value); }
        public double MinimumHeightRequest { get => (double)GetValue(MinimumHeightRequestProperty); set => SetValue(MinimumHeightRequestProperty, value); }
        public bool InputTransparent { get => (bool)GetValue(InputTransparentProperty); set => SetValue(InputTransparentProperty, value); }
        public Shadow? Shadow { get => (Shadow?)GetValue(ShadowProperty); set => SetValue(ShadowProperty, value); }
        public bool IsFocused => (bool)GetValue(IsFocusedProperty);
        public ResourceDictionary Resources { get; set; } = new();

        public double X { get; private set; }
        public double Y { get; private set; }
        public double Width { get; private set; } = -1;
        public double Height { get; private set; } = -1;

        public event EventHandler<FocusEventArgs>? Focused;
        public event EventHandler<FocusEventArgs>? Unfocused;
        public event EventHandler? SizeChanged;
        public event EventHandler? Loaded;
        public event EventHandler? Unloaded;

        internal void RaiseLoaded() => Loaded?.Invoke(this, EventArgs.Empty);
        internal void RaiseUnloaded() => Unloaded?.Invoke(this, EventArgs.Empty);

        /// <summary>
        /// Focus always succeeds here and returns true, even for a disabled, hidden or unshown
        /// element, while MAUI asks the platform and can return false.
        /// </summary>
        public bool Focus()
        {
            if (_focused == this) return true;
            _focused?.Unfocus();
            _focused = this;
            SetValueCore(IsFocusedProperty, true);
            Focused?.Invoke(this, new FocusEventArgs(this, true));
            return true;
        }

        public void Unfocus()
        {
            if (_focused != this) return;
            _focused = null;
            SetValueCore(IsFocusedProperty, false);
            Unfocused?.Invoke(this, new FocusEventArgs(this, false));
        }

        /// <summary>The size this view asks for within the given room: its requests win over its content.</summary>
        public Size Measure(double widthConstraint, double heightConstraint)
        {
            if (!IsVisible) return Size.Zero;
            var size = MeasureContent(WidthRequest >= 0 ? WidthRequest : widthConstraint, HeightRequest >= 0 ? HeightRequest : heightConstraint);
            var width = WidthRequest >= 0 ? WidthRequest : size.Width;
            var height = HeightRequest >= 0 ? HeightRequest : size.Height;
            return new Size(Math.Max(width, MinimumWidthRequest), Math.Max(height, MinimumHeightRequest));
        }

        internal virtual Size MeasureContent(double widthConstraint, double heightConstraint) => Size.Zero;

        /// <summary>Places this view at the given bounds (relative to its parent) and lays out what it holds.</summary>
        internal void Arrange(Rect bounds)
        {
            var resized = bounds.Width != Width || bounds.Height != Height;
            (X, Y, Width, Height) = (bounds.X, bounds.Y, bounds.Width, bounds.Height);
            ArrangeContent(bounds.Width, bounds.Height);
            if (resized) SizeChanged?.Invoke(this, EventArgs.Empty);
        }

        internal virtual void ArrangeContent(double width, double height) { }

        /// <summary>Arranges a child in a slot, honouring its margin, alignment and size requests.</summary>
        internal static void ArrangeIn(View child, Rect slot)
        {
            var m = child.Margin;
            slot = new Rect(slot.X + m.Left, slot.Y + m.Top, Math.Max(0, slot.Width - m.HorizontalThickness), Math.Max(0, slot.Height - m.VerticalThickness));
            var desired = child.Measure(slot.Width, slot.Height);
            var (x, w) = Align(child.HorizontalOptions, slot.X, slot.Width, desired.Width, child.WidthRequest >= 0);
            var (y, h) = Align(child.VerticalOptions, slot.Y, slot.Height, desired.Height, child.HeightRequest >= 0);
            child.Arrange(child.IsVisible ? new Rect(x, y, w, h) : new Rect(x, y, 0, 0));
        }

        static (double, double) Align(LayoutOptions options, double start, double room, double desired, bool requested)
        {
            if (double.IsInfinity(room)) return (start, desired);
            return options.Alignment switch
            {
                LayoutAlignment.Fill when !requested => (start, room),
                LayoutAlignment.Start => (start, desired),
                LayoutAlignment.End => (start + room - desired, desired),
                _ => (start + (room - desired) / 2, desired),
            };
        }
    }

    public class View : VisualElement, IView
    {
        public static readonly BindableProperty MarginProperty = BindableProperty.Create(nameof(Margin), typeof(Thickness), typeof(View), Thickness.Zero);
        public static readonly BindableProperty HorizontalOptionsProperty = BindableProperty.Create(nameof(HorizontalOptions), typeof(LayoutOptions), typeof(View), LayoutOptions.Fill);
        public static readonly BindableProperty VerticalOptionsProperty = BindableProperty.Create(nameof(VerticalOptions), typeof(LayoutOptions), typeof(View), LayoutOptions.Fill);

        public Thickness Margin { get => (Thickness)GetValue(MarginProperty); set => SetValue(MarginProperty, value); }
        public LayoutOptions HorizontalOptions { get => (LayoutOptions)GetValue(HorizontalOptionsProperty); set => SetValue(HorizontalOptionsProperty, value); }
        public LayoutOptions VerticalOptions { get => (LayoutOptions)GetValue(VerticalOptionsProperty); set => SetValue(VerticalOptionsProperty, value); }
        /// <summary>
        /// Only added recognizers are handled below, so a removed recognizer keeps this view as its
        /// Parent in this stub, while MAUI clears the parent of removed recognizers.
        /// </summary>
        public IList<IGestureRecognizer> GestureRecognizers { get; }

        public View()
        {
            var recognizers = new System.Collections.ObjectModel.ObservableCollection<IGestureRecognizer>();
            recognizers.CollectionChanged += (_, e) =>
            {
                foreach (var added in e.NewItems?.OfType<Element>() ?? []) added.Parent = this;
            };
            GestureRecognizers = recognizers;
        }

        internal override IEnumerable<Element> LogicalChildren => VisualChildren.Concat(GestureRecognizers.OfType<Element>());
    }

    public sealed class FocusEventArgs(VisualElement visualElement, bool isFocused) : EventArgs
    {
        public VisualElement VisualElement { get; } = visualElement;
        public bool IsFocused { get; } = isFocused;
    }
}
