// Stand-in for MAUI's layouts: Layout, StackLayout, VerticalStackLayout, HorizontalStackLayout, Grid and its
// definitions, BindableLayout and DataTemplate; Microsoft.Maui.Layouts holds their plain measure and arrange.
using System.Collections;
using System.Collections.Specialized;
using System.Runtime.CompilerServices;
using Microsoft.Maui.Graphics;
using Microsoft.Maui.Layouts;

namespace Microsoft.Maui.Controls
{
    [ContentProperty(nameof(Children))]
    public abstract class Layout : View, IList<IView>
    {
        public static readonly BindableProperty PaddingProperty = BindableProperty.Create(nameof(Padding), typeof(Thickness), typeof(Layout), Thickness.Zero);
        readonly List<IView> _children = [];
        ILayoutManager? _manager;

        public Thickness Padding { get => (Thickness)GetValue(PaddingProperty); set => SetValue(PaddingProperty, value); }
        public IList<IView> Children => this;
        public int Count => _children.Count;
        public bool IsReadOnly => false;

        public IView this[int index]
        {
            get => _children[index];
            set { RemoveAt(index); Insert(index, value); }
        }

        public void Add(IView child) => Insert(_children.Count, child);

        public void Insert(int index, IView child)
        {
            _children.Insert(index, child);
            ((Element)child).Parent = this;
            // Adding or removing a child lays the open window out again immediately, not on a
            // later platform pass as in MAUI.
            Window?.RequestLayout();
        }

        public bool Remove(IView child)
        {
            if (!_children.Remove(child)) return false;
            ((Element)child).Parent = null;
            Window?.RequestLayout();
            return true;
        }

        public void RemoveAt(int index) => Remove(_children[index]);

        public void Clear()
        {
            foreach (var child in _children.ToList()) Remove(child);
        }

        public bool Contains(IView item) => _children.Contains(item);
        public int IndexOf(IView item) => _children.IndexOf(item);
        public void CopyTo(IView[] array, int arrayIndex) => _children.CopyTo(array, arrayIndex);
        public IEnumerator<IView> GetEnumerator() => _children.GetEnumerator();
        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();

        internal override IEnumerable<Element> VisualChildren => _children.Cast<Element>();
        internal IEnumerable<View> VisibleChildren => _children.OfType<View>().Where(v => v.IsVisible);

        protected abstract ILayoutManager CreateLayoutManager();
        ILayoutManager Manager => _manager ??= CreateLayoutManager();

        internal override Size MeasureContent(double widthConstraint, double heightConstraint) => Manager.Measure(widthConstraint, heightConstraint);
        internal override void ArrangeContent(double width, double height) => Manager.ArrangeChildren(new Rect(0, 0, width, height));
    }

    public abstract class StackBase : Layout
    {
        public static readonly BindableProperty SpacingProperty = BindableProperty.Create(nameof(Spacing), typeof(double), typeof(StackBase), 0d);
        public double Spacing { get => (double)GetValue(SpacingProperty); set => SetValue(SpacingProperty, value); }
    }

    public class StackLayout : StackBase
    {
        /// <summary>
        /// This stub has no Orientation property, so a StackLayout always stacks its children
        /// vertically, while MAUI's StackLayout can be set to Horizontal.
        /// </summary>
        protected override ILayoutManager CreateLayoutManager() => new StackLayoutManager(this);
    }

    /// <summary>
    /// VerticalStackLayout derives from StackLayout here, while in MAUI it derives from StackBase
    /// and so is not a StackLayout there.
    /// </summary>
    public class VerticalStackLayout : StackLayout { }

    public class Grid : Layout
    {
        public static readonly BindableProperty RowProperty = BindableProperty.CreateAttached("Row", typeof(int), typeof(Grid), 0);
        public static readonly BindableProperty ColumnProperty = BindableProperty.CreateAttached("Column", typeof(int), typeof(Grid), 0);
        public static readonly BindableProperty RowSpanProperty = BindableProperty.CreateAttached("RowSpan", typeof(int), typeof(Grid), 1);
        public static readonly BindableProperty ColumnSpanProperty = BindableProperty.CreateAttached("ColumnSpan", typeof(int), typeof(Grid), 1);
        public static readonly BindableProperty RowSpacingProperty = BindableProperty.Create(nameof(RowSpacing), typeof(double), typeof(Grid), 0d);
        public static readonly BindableProperty ColumnSpacingProperty = BindableProperty.Create(nameof(ColumnSpacing), typeof(double), typeof(Grid), 0d);

        public double RowSpacing { get => (double)GetValue(RowSpacingProperty); set => SetValue(RowSpacingProperty, value); }
        public double ColumnSpacing { get => (double)GetValue(ColumnSpacingProperty); set => SetValue(ColumnSpacingProperty, value); }
        public RowDefinitionCollection RowDefinitions { get; set; } = [];
        public ColumnDefinitionCollection ColumnDefinitions { get; set; } = [];

        public static int GetRow(BindableObject view) => (int)view.GetValue(RowProperty);
        public static int GetColumn(BindableObject view) => (int)view.GetValue(ColumnProperty);
        public static int GetRowSpan(BindableObject view) => (int)view.GetValue(RowSpanProperty);
        public static int GetColumnSpan(BindableObject view) => (int)view.GetValue(ColumnSpanProperty);
        public static void SetRow(BindableObject view, int value) => view.SetValue(RowProperty, value);
        public static void SetColumn(BindableObject view, int value) => view.SetValue(ColumnProperty, value);
        public static void SetColumnSpan(BindableObject view, int value) => view.SetValue(ColumnSpanProperty, value);

        protected override ILayoutManager CreateLayoutManager() => new GridLayoutManager(this);
    }

    public enum GridUnitType { Absolute, Star, Auto }

    public readonly struct GridLength(double value, GridUnitType type = GridUnitType.Absolute)
    {
        public double Value { get; } = value;
        public GridUnitType GridUnitType { get; } = type;
        public static GridLength Auto => new(1, GridUnitType.Auto);
        public static GridLength Star => new(1, GridUnitType.Star);
    }

    public sealed class ColumnDefinition
    {
        public ColumnDefinition() { }
        public ColumnDefinition(GridLength width) => Width = width;
        public GridLength Width { get; set; } = GridLength.Star;
    }

    public sealed class RowDefinition
    {
        public RowDefinition() { }
        public RowDefinition(GridLength height) => Height = height;
        public GridLength Height { get; set; } = GridLength.Star;
    }

    public sealed class ColumnDefinitionCollection : List<ColumnDefinition> { }
    public sealed class RowDefinitionCollection : List<RowDefinition> { }

    public enum LayoutAlignment { Start, Center, End, Fill }

    public readonly struct LayoutOptions(LayoutAlignment alignment)
    {
        public LayoutAlignment Alignment { get; } = alignment;
        public static LayoutOptions Start => new(LayoutAlignment.Start);
        public static LayoutOptions Center => new(LayoutAlignment.Center);
        public static LayoutOptions End => new(LayoutAlignment.End);
        public static LayoutOptions Fill => new(LayoutAlignment.Fill);
    }

    public class DataTemplate
    {
        readonly Func<object> _loadTemplate;
        public DataTemplate(Func<object> loadTemplate) => _loadTemplate = loadTemplate;
        public object CreateContent() => _loadTemplate();
    }

    /// <summary>Fills a layout with one view per item of ItemsSource, made from ItemTemplate, and keeps it in step.</summary>
    public static class BindableLayout
    {
        public static readonly BindableProperty ItemsSourceProperty = BindableProperty.CreateAttached("ItemsSource", typeof(IEnumerable), typeof(BindableLayout),
            propertyChanged: (b, o, n) => OnItemsSourceChanged((Layout)b, o as INotifyCollectionChanged, n as INotifyCollectionChanged));
        public static readonly BindableProperty ItemTemplateProperty = BindableProperty.CreateAttached("ItemTemplate", typeof(DataTemplate), typeof(BindableLayout),
            propertyChanged: (b, _, _) => Rebuild((Layout)b));

        static readonly ConditionalWeakTable<Layout, NotifyCollectionChangedEventHandler> Subscriptions = new();

        public static IEnumerable? GetItemsSource(BindableObject b) => (IEnumerable?)b.GetValue(ItemsSourceProperty);

        static void OnItemsSourceChanged(Layout layout, INotifyCollectionChanged? old, INotifyCollectionChanged? @new)
        {
            if (old is not null && Subscriptions.TryGetValue(layout, out var handler)) old.CollectionChanged -= handler;
            if (@new is not null)
            {
                // Any collection change, whatever its kind, rebuilds every item view from the
                // template, so views of untouched items are new objects afterwards; MAUI applies
                // adds, removes, moves and replaces one item at a time.
                NotifyCollectionChangedEventHandler h = (_, _) => Rebuild(layout);
                Subscriptions.AddOrUpdate(layout, h);
                @new.CollectionChanged += h;
            }
            Rebuild(layout);
        }

        static void Rebuild(Layout layout)
        {
            layout.Clear();
            // With no ItemTemplate no views are made for the items, while MAUI then shows each
            // item's ToString in a Label.
            if (GetItemsSource(layout) is not { } items || layout.GetValue(ItemTemplateProperty) is not DataTemplate template) return;
            foreach (var item in items)
            {
                var view = (View)template.CreateContent();
                view.BindingContext = item;
                layout.Add(view);
            }
        }
    }
}

namespace Microsoft.Maui.Layouts
{
    using Microsoft.Maui.Controls;

    public interface ILayoutManager
    {
        Size Measure(double widthConstraint, double heightConstraint);
        Size ArrangeChildren(Rect bounds);
    }

    /// <summary>Stacks the visible children one under another, with spacing and padding.</summary>
    public sealed class StackLayoutManager(StackBase stack) : ILayoutManager
    {
        public Size Measure(double widthConstraint, double heightConstraint)
        {
            var p = stack.Padding;
            double height = 0, width = 0;
            var children = stack.VisibleChildren.ToList();
            foreach (var child in children)
            {
                var m = child.Margin;
                var size = child.Measure(widthConstraint - p.HorizontalThickness - m.HorizontalThickness, double.PositiveInfinity);
                height += size.Height + m.VerticalThickness;
                width = Math.Max(width, size.Width + m.HorizontalThickness);
            }
            height += Math.Max(0, children.Count - 1) * stack.Spacing;
            return new Size(width + p.HorizontalThickness, height + p.VerticalThickness);
        }

        public Size ArrangeChildren(Rect bounds)
        {
            var p = stack.Padding;
            var y = p.Top;
            foreach (var child in stack.Children.OfType<View>())
            {
                var m = child.Margin;
                var height = child.Measure(bounds.Width - p.HorizontalThickness - m.HorizontalThickness, double.PositiveInfinity).Height + m.VerticalThickness;
                VisualElement.ArrangeIn(child, new Rect(p.Left, y, bounds.Width - p.HorizontalThickness, height));
                if (child.IsVisible) y += height + stack.Spacing;
            }
            return bounds.Size;
        }
    }

    /// <summary>Sizes rows and columns (absolute, auto from the children, star sharing what is left) and places children in their cells.</summary>
    public sealed class GridLayoutManager(Grid grid) : ILayoutManager
    {
        public Size Measure(double widthConstraint, double heightConstraint)
        {
            // As in MAUI, star rows and columns of a grid neither set to fill nor given a size take their content's size when measured.
            var (columns, rows) = Resolve(grid.HorizontalOptions.Alignment == LayoutAlignment.Fill || grid.WidthRequest >= 0 ? widthConstraint - grid.Padding.HorizontalThickness : double.PositiveInfinity,
                grid.VerticalOptions.Alignment == LayoutAlignment.Fill || grid.HeightRequest >= 0 ? heightConstraint - grid.Padding.VerticalThickness : double.PositiveInfinity);
            return new Size(Total(columns, grid.ColumnSpacing) + grid.Padding.HorizontalThickness, Total(rows, grid.RowSpacing) + grid.Padding.VerticalThickness);
        }

        public Size ArrangeChildren(Rect bounds)
        {
            var p = grid.Padding;
            var (columns, rows) = Resolve(bounds.Width - p.HorizontalThickness, bounds.Height - p.VerticalThickness);
            foreach (var child in grid.Children.OfType<View>())
            {
                var (c, cs, r, rs) = Cell(child, columns.Length, rows.Length);
                var x = p.Left + columns.Take(c).Sum() + c * grid.ColumnSpacing;
                var y = p.Top + rows.Take(r).Sum() + r * grid.RowSpacing;
                VisualElement.ArrangeIn(child, new Rect(x, y, columns.Skip(c).Take(cs).Sum() + (cs - 1) * grid.ColumnSpacing, rows.Skip(r).Take(rs).Sum() + (rs - 1) * grid.RowSpacing));
            }
            return bounds.Size;
        }

        static double Total(double[] sizes, double spacing) => sizes.Sum() + Math.Max(0, sizes.Length - 1) * spacing;

        static (int, int, int, int) Cell(View child, int columns, int rows)
        {
            var c = Math.Clamp(Grid.GetColumn(child), 0, columns - 1);
            var r = Math.Clamp(Grid.GetRow(child), 0, rows - 1);
            return (c, Math.Clamp(Grid.GetColumnSpan(child), 1, columns - c), r, Math.Clamp(Grid.GetRowSpan(child), 1, rows - r));
        }

        (double[], double[]) Resolve(double width, double height)
        {
            var columnDefs = grid.ColumnDefinitions.Count > 0 ? grid.ColumnDefinitions.Select(d => d.Width).ToArray() : [GridLength.Star];
            var rowDefs = grid.RowDefinitions.Count > 0 ? grid.RowDefinitions.Select(d => d.Height).ToArray() : [GridLength.Star];
            var children = grid.VisibleChildren.Select(v => (View: v, Cell: Cell(v, columnDefs.Length, rowDefs.Length))).ToList();

            // Only children spanning one column size the Auto and Star columns here, and rows
            // below work the same way; a child spanning several leaves the sizes alone, while MAUI
            // spreads its size over the spanned tracks.
            var columns = Sizes(columnDefs, width, grid.ColumnSpacing, children.Where(x => x.Cell.Item2 == 1)
                .Select(x => (x.Cell.Item1, x.View.Measure(double.PositiveInfinity, double.PositiveInfinity).Width + x.View.Margin.HorizontalThickness)));
            var rows = Sizes(rowDefs, height, grid.RowSpacing, children.Where(x => x.Cell.Item4 == 1)
                .Select(x =>
                {
                    var m = x.View.Margin;
                    var room = columns.Skip(x.Cell.Item1).Take(x.Cell.Item2).Sum() + (x.Cell.Item2 - 1) * grid.ColumnSpacing - m.HorizontalThickness;
                    return (x.Cell.Item3, x.View.Measure(room, double.PositiveInfinity).Height + m.VerticalThickness);
                }));
            return (columns, rows);
        }

        static double[] Sizes(GridLength[] defs, double room, double spacing, IEnumerable<(int Index, double Size)> content)
        {
            var sizes = defs.Select(d => d.GridUnitType == GridUnitType.Absolute ? d.Value : 0).ToArray();
            foreach (var (index, size) in content)
                if (defs[index].GridUnitType != GridUnitType.Absolute) sizes[index] = Math.Max(sizes[index], size);
            var stars = defs.Where(d => d.GridUnitType == GridUnitType.Star).Sum(d => d.Value);
            if (stars > 0 && !double.IsInfinity(room))
            {
                var left = Math.Max(0, room - Math.Max(0, defs.Length - 1) * spacing - sizes.Where((_, i) => defs[i].GridUnitType != GridUnitType.Star).Sum());
                for (var i = 0; i < defs.Length; i++)
                    if (defs[i].GridUnitType == GridUnitType.Star) sizes[i] = left * defs[i].Value / stars;
            }
            return sizes;
        }
    }
}
