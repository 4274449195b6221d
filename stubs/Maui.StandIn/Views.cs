// Stand-in for MAUI's views: Label, Entry, Button, CheckBox, Picker, Image, BoxView, Border, ContentView,
// ScrollView, with their properties, events and a plain measure (text width from its length and font size).
using System.Collections;
using Microsoft.Maui.Controls.Shapes;
using Microsoft.Maui.Graphics;

namespace Microsoft.Maui.Controls;

public class Label : View
{
    public static readonly BindableProperty TextProperty = BindableProperty.Create(nameof(Text), typeof(string), typeof(Label));
    public static readonly BindableProperty FormattedTextProperty = BindableProperty.Create(nameof(FormattedText), typeof(FormattedString), typeof(Label));
    public static readonly BindableProperty TextColorProperty = BindableProperty.Create(nameof(TextColor), typeof(Color), typeof(Label));
    public static readonly BindableProperty FontSizeProperty = BindableProperty.Create(nameof(FontSize), typeof(double), typeof(Label), 14d);
    public static readonly BindableProperty FontAttributesProperty = BindableProperty.Create(nameof(FontAttributes), typeof(FontAttributes), typeof(Label));
    public static readonly BindableProperty FontFamilyProperty = BindableProperty.Create(nameof(FontFamily), typeof(string), typeof(Label));
    public static readonly BindableProperty LineBreakModeProperty = BindableProperty.Create(nameof(LineBreakMode), typeof(LineBreakMode), typeof(Label));
    public static readonly BindableProperty HorizontalTextAlignmentProperty = BindableProperty.Create(nameof(HorizontalTextAlignment), typeof(TextAlignment), typeof(Label));
    public static readonly BindableProperty PaddingProperty = BindableProperty.Create(nameof(Padding), typeof(Thickness), typeof(Label), Thickness.Zero);

    public string? Text { get => (string?)GetValue(TextProperty); set => SetValue(TextProperty, value); }
    public FormattedString? FormattedText { get => (FormattedString?)GetValue(FormattedTextProperty); set => SetValue(FormattedTextProperty, value); }
    public Color TextColor { get => (Color)GetValue(TextColorProperty); set => SetValue(TextColorProperty, value); }
    public double FontSize { get => (double)GetValue(FontSizeProperty); set => SetValue(FontSizeProperty, value); }
    public FontAttributes FontAttributes { get => (FontAttributes)GetValue(FontAttributesProperty); set => SetValue(FontAttributesProperty, value); }
    public string? FontFamily { get => (string?)GetValue(FontFamilyProperty); set => SetValue(FontFamilyProperty, value); }
    public LineBreakMode LineBreakMode { get => (LineBreakMode)GetValue(LineBreakModeProperty); set => SetValue(LineBreakModeProperty, value); }
    public TextAlignment HorizontalTextAlignment { get => (TextAlignment)GetValue(HorizontalTextAlignmentProperty); set => SetValue(HorizontalTextAlignmentProperty, value); }
    public Thickness Padding { get => (Thickness)GetValue(PaddingProperty); set => SetValue(PaddingProperty, value); }

    internal override IEnumerable<Element> LogicalChildren => FormattedText is null ? base.LogicalChildren : base.LogicalChildren.Append(FormattedText);

    internal override Size MeasureContent(double widthConstraint, double heightConstraint)
    {
        var text = MeasureText(FormattedText?.ToString() ?? Text, FontSize, FontAttributes.HasFlag(FontAttributes.Bold));
        return new Size(text.Width + Padding.HorizontalThickness, text.Height + Padding.VerticalThickness);
    }

    /// <summary>The stand-in's font metrics: every character is the same width, bold ones wider.</summary>
    internal static Size MeasureText(string? text, double fontSize, bool bold) =>
        new((text?.Length ?? 0) * fontSize * (bold ? 0.6 : 0.55), Math.Ceiling(fontSize * 1.33));
}

[ContentProperty(nameof(Spans))]
public class FormattedString : Element
{
    public IList<Span> Spans { get; }

    public FormattedString()
    {
        var spans = new System.Collections.ObjectModel.ObservableCollection<Span>();
        spans.CollectionChanged += (_, e) => { foreach (var span in e.NewItems?.OfType<Span>() ?? []) span.Parent = this; };
        Spans = spans;
    }

    internal override IEnumerable<Element> LogicalChildren => Spans;
    public override string ToString() => string.Concat(Spans.Select(s => s.Text));
}

public class Span : Element
{
    public static readonly BindableProperty TextProperty = BindableProperty.Create(nameof(Text), typeof(string), typeof(Span));
    public string? Text { get => (string?)GetValue(TextProperty); set => SetValue(TextProperty, value); }
}

public class InputView : View
{
    public static readonly BindableProperty TextProperty = BindableProperty.Create(nameof(Text), typeof(string), typeof(InputView), null, BindingMode.TwoWay,
        (b, o, n) => ((InputView)b).TextChanged?.Invoke(b, new TextChangedEventArgs((string?)o, (string?)n)));
    public static readonly BindableProperty PlaceholderProperty = BindableProperty.Create(nameof(Placeholder), typeof(string), typeof(InputView));
    public static readonly BindableProperty PlaceholderColorProperty = BindableProperty.Create(nameof(PlaceholderColor), typeof(Color), typeof(InputView));
    public static readonly BindableProperty TextColorProperty = BindableProperty.Create(nameof(TextColor), typeof(Color), typeof(InputView));
    public static readonly BindableProperty IsReadOnlyProperty = BindableProperty.Create(nameof(IsReadOnly), typeof(bool), typeof(InputView), false);
    public static readonly BindableProperty FontSizeProperty = BindableProperty.Create(nameof(FontSize), typeof(double), typeof(InputView), 14d);
    public static readonly BindableProperty FontFamilyProperty = BindableProperty.Create(nameof(FontFamily), typeof(string), typeof(InputView));

    public string? Text { get => (string?)GetValue(TextProperty); set => SetValue(TextProperty, value); }
    public string? Placeholder { get => (string?)GetValue(PlaceholderProperty); set => SetValue(PlaceholderProperty, value); }
    public Color PlaceholderColor { get => (Color)GetValue(PlaceholderColorProperty); set => SetValue(PlaceholderColorProperty, value); }
    public Color TextColor { get => (Color)GetValue(TextColorProperty); set => SetValue(TextColorProperty, value); }
    public bool IsReadOnly { get => (bool)GetValue(IsReadOnlyProperty); set => SetValue(IsReadOnlyProperty, value); }
    public double FontSize { get => (double)GetValue(FontSizeProperty); set => SetValue(FontSizeProperty, value); }
    public string? FontFamily { get => (string?)GetValue(FontFamilyProperty); set => SetValue(FontFamilyProperty, value); }

    public event EventHandler<TextChangedEventArgs>? TextChanged;

    /// <summary>
    /// The height is a fixed 32 and the width is the text's width plus 20, using the placeholder
    /// when the text is empty; MAUI measures the native text box instead.
    /// </summary>
    internal override Size MeasureContent(double widthConstraint, double heightConstraint) =>
        new(Label.MeasureText(string.IsNullOrEmpty(Text) ? Placeholder : Text, FontSize, false).Width + 20, 32);
}

public class Entry : InputView
{
    public static readonly BindableProperty IsPasswordProperty = BindableProperty.Create(nameof(IsPassword), typeof(bool), typeof(Entry), false);
    public static readonly BindableProperty ClearButtonVisibilityProperty = BindableProperty.Create(nameof(ClearButtonVisibility), typeof(ClearButtonVisibility), typeof(Entry));

    public bool IsPassword { get => (bool)GetValue(IsPasswordProperty); set => SetValue(IsPasswordProperty, value); }
    public ClearButtonVisibility ClearButtonVisibility { get => (ClearButtonVisibility)GetValue(ClearButtonVisibilityProperty); set => SetValue(ClearButtonVisibilityProperty, value); }

    public event EventHandler? Completed;
    /// <summary>
    /// Only Completed is raised; MAUI's Entry.SendCompleted also runs the entry's ReturnCommand.
    /// </summary>
    public void SendCompleted() => Completed?.Invoke(this, EventArgs.Empty);
}

public sealed class TextChangedEventArgs(string? oldTextValue, string? newTextValue) : EventArgs
{
    public string? OldTextValue { get; } = oldTextValue;
    public string? NewTextValue { get; } = newTextValue;
}

public class Button : View
{
    public static readonly BindableProperty TextProperty = BindableProperty.Create(nameof(Text), typeof(string), typeof(Button));
    public static readonly BindableProperty TextColorProperty = BindableProperty.Create(nameof(TextColor), typeof(Color), typeof(Button));
    public static readonly BindableProperty FontSizeProperty = BindableProperty.Create(nameof(FontSize), typeof(double), typeof(Button), 14d);
    public static readonly BindableProperty CornerRadiusProperty = BindableProperty.Create(nameof(CornerRadius), typeof(int), typeof(Button), -1);
    public static readonly BindableProperty PaddingProperty = BindableProperty.Create(nameof(Padding), typeof(Thickness), typeof(Button), new Thickness(14, 8));

    public string? Text { get => (string?)GetValue(TextProperty); set => SetValue(TextProperty, value); }
    public Color TextColor { get => (Color)GetValue(TextColorProperty); set => SetValue(TextColorProperty, value); }
    public double FontSize { get => (double)GetValue(FontSizeProperty); set => SetValue(FontSizeProperty, value); }
    public int CornerRadius { get => (int)GetValue(CornerRadiusProperty); set => SetValue(CornerRadiusProperty, value); }
    public Thickness Padding { get => (Thickness)GetValue(PaddingProperty); set => SetValue(PaddingProperty, value); }

    public event EventHandler? Clicked;
    /// <summary>
    /// Only Clicked is raised; MAUI's SendClicked also runs the button's Command.
    /// </summary>
    public void SendClicked() => Clicked?.Invoke(this, EventArgs.Empty);

    /// <summary>
    /// "OK" at size 14 with the default padding gives 2 × 14 × 0.55 + 28 = 43.4 wide and 19 + 16 =
    /// 35 high; MAUI measures the native button instead.
    /// </summary>
    internal override Size MeasureContent(double widthConstraint, double heightConstraint)
    {
        var text = Label.MeasureText(Text, FontSize, false);
        return new Size(text.Width + Padding.HorizontalThickness, text.Height + Padding.VerticalThickness);
    }
}

public class CheckBox : View
{
    public static readonly BindableProperty IsCheckedProperty = BindableProperty.Create(nameof(IsChecked), typeof(bool), typeof(CheckBox), false, BindingMode.TwoWay,
        (b, _, n) => ((CheckBox)b).CheckedChanged?.Invoke(b, new CheckedChangedEventArgs((bool)n)));
    public static readonly BindableProperty ColorProperty = BindableProperty.Create(nameof(Color), typeof(Color), typeof(CheckBox));

    public bool IsChecked { get => (bool)GetValue(IsCheckedProperty); set => SetValue(IsCheckedProperty, value); }
    public Color Color { get => (Color)GetValue(ColorProperty); set => SetValue(ColorProperty, value); }
    public event EventHandler<CheckedChangedEventArgs>? CheckedChanged;

    /// <summary>
    /// A fixed 32 by 32 whatever the constraints, where MAUI asks the native check box for its
    /// size.
    /// </summary>
    internal override Size MeasureContent(double widthConstraint, double heightConstraint) => new(32, 32);
}

public sealed class CheckedChangedEventArgs(bool value) : EventArgs
{
    public bool Value { get; } = value;
}

public class Picker : View
{
    public static readonly BindableProperty ItemsSourceProperty = BindableProperty.Create(nameof(ItemsSource), typeof(IList), typeof(Picker),
        propertyChanged: (b, _, _) => ((Picker)b).OnItemsSourceChanged());
    public static readonly BindableProperty SelectedIndexProperty = BindableProperty.Create(nameof(SelectedIndex), typeof(int), typeof(Picker), -1, BindingMode.TwoWay,
        (b, _, _) => ((Picker)b).OnSelectedIndexChanged());
    public static readonly BindableProperty SelectedItemProperty = BindableProperty.Create(nameof(SelectedItem), typeof(object), typeof(Picker), null, BindingMode.TwoWay,
        (b, _, n) => ((Picker)b).SelectedIndex = ((Picker)b).ItemsSource?.IndexOf(n) ?? ((Picker)b).Items.IndexOf(n as string ?? ""));
    public static readonly BindableProperty TextColorProperty = BindableProperty.Create(nameof(TextColor), typeof(Color), typeof(Picker));

    BindingBase? _itemDisplayBinding;

    public IList? ItemsSource { get => (IList?)GetValue(ItemsSourceProperty); set => SetValue(ItemsSourceProperty, value); }
    public int SelectedIndex
    {
        get => (int)GetValue(SelectedIndexProperty);
        set => SetValue(SelectedIndexProperty, Math.Clamp(value, -1, Items.Count - 1));
    }
    public object? SelectedItem { get => GetValue(SelectedItemProperty); set => SetValue(SelectedItemProperty, value); }
    public Color TextColor { get => (Color)GetValue(TextColorProperty); set => SetValue(TextColorProperty, value); }
    /// <summary>The texts the drop-down lists: the items' display texts when ItemsSource is set.</summary>
    public IList<string> Items { get; } = new List<string>();
    public BindingBase? ItemDisplayBinding { get => _itemDisplayBinding; set { _itemDisplayBinding = value; OnItemsSourceChanged(); } }

    public event EventHandler? SelectedIndexChanged;

    void OnItemsSourceChanged()
    {
        if (ItemsSource is null) return;
        Items.Clear();
        foreach (var item in ItemsSource)
            Items.Add((ItemDisplayBinding is Binding binding ? binding.ValueOf(item) : item)?.ToString() ?? "");
        SelectedIndex = ItemsSource.IndexOf(SelectedItem);
    }

    void OnSelectedIndexChanged()
    {
        SelectedItem = SelectedIndex < 0 ? null : ItemsSource is { } source ? source[SelectedIndex] : Items[SelectedIndex];
        SelectedIndexChanged?.Invoke(this, EventArgs.Empty);
    }

    /// <summary>
    /// The widest item's text is measured at a fixed size of 14 plus 40, with a fixed height of 32:
    /// items "A" and "Bee" give 3 × 14 × 0.55 + 40 = 63.1 wide.
    /// </summary>
    internal override Size MeasureContent(double widthConstraint, double heightConstraint) =>
        new(Items.Select(i => Label.MeasureText(i, 14, false).Width).DefaultIfEmpty(0).Max() + 40, 32);
}

public class Image : View
{
    public static readonly BindableProperty SourceProperty = BindableProperty.Create(nameof(Source), typeof(ImageSource), typeof(Image));
    public static readonly BindableProperty AspectProperty = BindableProperty.Create(nameof(Aspect), typeof(Aspect), typeof(Image));

    public ImageSource? Source { get => (ImageSource?)GetValue(SourceProperty); set => SetValue(SourceProperty, value); }
    public Aspect Aspect { get => (Aspect)GetValue(AspectProperty); set => SetValue(AspectProperty, value); }
}

public abstract class ImageSource : Element
{
    public static ImageSource FromFile(string file) => new FileImageSource { File = file };
    /// <summary>
    /// The stream function runs on the calling thread when Stream is invoked, and the token is
    /// ignored; MAUI's FromStream runs it through Task.Run with the token.
    /// </summary>
    public static ImageSource FromStream(Func<Stream> stream) => new StreamImageSource { Stream = _ => Task.FromResult(stream()) };
}

public sealed class FileImageSource : ImageSource
{
    public string? File { get; set; }
}

public sealed class StreamImageSource : ImageSource
{
    public Func<CancellationToken, Task<Stream>>? Stream { get; set; }
}

public class BoxView : View
{
    public static readonly BindableProperty ColorProperty = BindableProperty.Create(nameof(Color), typeof(Color), typeof(BoxView));
    public Color Color { get => (Color)GetValue(ColorProperty); set => SetValue(ColorProperty, value); }

    internal override Size MeasureContent(double widthConstraint, double heightConstraint) => new(40, 40);
}

[ContentProperty(nameof(Content))]
public class ContentView : View
{
    public static readonly BindableProperty ContentProperty = BindableProperty.Create(nameof(Content), typeof(View), typeof(ContentView),
        propertyChanged: (b, o, n) => ((Element)b).Reparent((Element?)o, (Element?)n));

    public View? Content { get => (View?)GetValue(ContentProperty); set => SetValue(ContentProperty, value); }
    internal virtual Thickness Inset => Thickness.Zero;

    internal override IEnumerable<Element> VisualChildren => Content is null ? [] : [Content];

    internal override Size MeasureContent(double widthConstraint, double heightConstraint)
    {
        var inset = Inset;
        if (Content is null) return new Size(inset.HorizontalThickness, inset.VerticalThickness);
        var m = Content.Margin;
        var size = Content.Measure(widthConstraint - inset.HorizontalThickness - m.HorizontalThickness, heightConstraint - inset.VerticalThickness - m.VerticalThickness);
        return new Size(size.Width + inset.HorizontalThickness + m.HorizontalThickness, size.Height + inset.VerticalThickness + m.VerticalThickness);
    }

    internal override void ArrangeContent(double width, double height)
    {
        var inset = Inset;
        if (Content is not null)
            ArrangeIn(Content, new Rect(inset.Left, inset.Top, Math.Max(0, width - inset.HorizontalThickness), Math.Max(0, height - inset.VerticalThickness)));
    }
}

public class Border : ContentView
{
    public static readonly BindableProperty StrokeProperty = BindableProperty.Create(nameof(Stroke), typeof(Brush), typeof(Border));
    public static readonly BindableProperty StrokeThicknessProperty = BindableProperty.Create(nameof(StrokeThickness), typeof(double), typeof(Border), 1d);
    public static readonly BindableProperty StrokeShapeProperty = BindableProperty.Create(nameof(StrokeShape), typeof(Shape), typeof(Border));
    public static readonly BindableProperty PaddingProperty = BindableProperty.Create(nameof(Padding), typeof(Thickness), typeof(Border), Thickness.Zero);

    public Brush? Stroke { get => (Brush?)GetValue(StrokeProperty); set => SetValue(StrokeProperty, value); }
    public double StrokeThickness { get => (double)GetValue(StrokeThicknessProperty); set => SetValue(StrokeThicknessProperty, value); }
    public Shape? StrokeShape { get => (Shape?)GetValue(StrokeShapeProperty); set => SetValue(StrokeShapeProperty, value); }
    public Thickness Padding { get => (Thickness)GetValue(PaddingProperty); set => SetValue(PaddingProperty, value); }
    /// <summary>
    /// The stroke takes no room here, because content is inset by Padding alone; MAUI's Border
    /// insets it by Padding plus StrokeThickness.
    /// </summary>
    internal override Thickness Inset => Padding;
}

public class ScrollView : ContentView
{
    public double ScrollY { get; private set; }
    public event EventHandler<ScrolledEventArgs>? Scrolled;

    public Task ScrollToAsync(double x, double y, bool animated)
    {
        // x and animated are ignored, and y is kept as given with no limit from the content's
        // height; the task is already complete. In MAUI the native view does the scrolling and the
        // task completes when it ends.
        ScrollY = y;
        Scrolled?.Invoke(this, new ScrolledEventArgs(y));
        return Task.CompletedTask;
    }

    internal override Size MeasureContent(double widthConstraint, double heightConstraint)
    {
        var size = Content?.Measure(widthConstraint, double.PositiveInfinity) ?? Size.Zero;
        return new Size(size.Width, Math.Min(size.Height, heightConstraint));
    }

    internal override void ArrangeContent(double width, double height)
    {
        if (Content is not null) ArrangeIn(Content, new Rect(0, 0, width, Content.Measure(width, double.PositiveInfinity).Height));
    }
}

public sealed class ScrolledEventArgs(double scrollY) : EventArgs
{
    public double ScrollY { get; } = scrollY;
}

public abstract class Brush : Element { }

public class SolidColorBrush : Brush
{
    public SolidColorBrush() { }
    public SolidColorBrush(Color color) => Color = color;
    public Color? Color { get; set; }
}

public class Shadow : Element { }

public static class ToolTipProperties
{
    public static readonly BindableProperty TextProperty = BindableProperty.CreateAttached("Text", typeof(object), typeof(ToolTipProperties));
    public static void SetText(BindableObject bindable, object? value) => bindable.SetValue(TextProperty, value);
    public static object? GetText(BindableObject bindable) => bindable.GetValue(TextProperty);
}
