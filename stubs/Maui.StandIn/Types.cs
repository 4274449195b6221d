// Stand-in for MAUI's value types, enums, shapes, gesture recognizers and attributes:
// Thickness, CornerRadius, FontAttributes and friends, RoundRectangle, Tap/PointerGestureRecognizer.
namespace Microsoft.Maui
{
    public readonly struct Thickness(double left, double top, double right, double bottom)
    {
        public Thickness(double uniform) : this(uniform, uniform, uniform, uniform) { }
        public Thickness(double horizontal, double vertical) : this(horizontal, vertical, horizontal, vertical) { }
        public double Left { get; } = left;
        public double Top { get; } = top;
        public double Right { get; } = right;
        public double Bottom { get; } = bottom;
        public double HorizontalThickness => Left + Right;
        public double VerticalThickness => Top + Bottom;
        public static Thickness Zero => new(0);
        public static implicit operator Thickness(double uniform) => new(uniform);
    }

    public readonly struct CornerRadius(double topLeft, double topRight, double bottomLeft, double bottomRight)
    {
        public CornerRadius(double uniform) : this(uniform, uniform, uniform, uniform) { }
        public double TopLeft { get; } = topLeft;
        public double TopRight { get; } = topRight;
        public double BottomLeft { get; } = bottomLeft;
        public double BottomRight { get; } = bottomRight;
        public static implicit operator CornerRadius(double uniform) => new(uniform);
    }

    public enum TextAlignment { Start, Center, End, Justify }
    public enum ClearButtonVisibility { Never, WhileEditing }
    public enum LineBreakMode { NoWrap, WordWrap, CharacterWrap, HeadTruncation, TailTruncation, MiddleTruncation }
    public enum Aspect { AspectFit, AspectFill, Fill, Center }
}

namespace Microsoft.Maui.Controls
{
    [Flags]
    public enum FontAttributes { None = 0, Bold = 1, Italic = 2 }

    [AttributeUsage(AttributeTargets.Class)]
    public sealed class ContentPropertyAttribute(string name) : Attribute
    {
        public string Name { get; } = name;
    }

    public interface IGestureRecognizer { }

    public class GestureRecognizer : Element, IGestureRecognizer { }

    public sealed class TapGestureRecognizer : GestureRecognizer
    {
        public static readonly BindableProperty CommandParameterProperty = BindableProperty.Create(nameof(CommandParameter), typeof(object), typeof(TapGestureRecognizer));
        public object? CommandParameter { get => GetValue(CommandParameterProperty); set => SetValue(CommandParameterProperty, value); }
        public event EventHandler<TappedEventArgs>? Tapped;

        /// <summary>
        /// Only Tapped is raised here, with CommandParameter as its parameter; MAUI's tap
        /// recognizer also runs its Command.
        /// </summary>
        internal void SendTapped(View sender) => Tapped?.Invoke(sender, new TappedEventArgs(CommandParameter));
    }

    public sealed class TappedEventArgs(object? parameter) : EventArgs
    {
        public object? Parameter { get; } = parameter;
    }

    public sealed class PointerGestureRecognizer : GestureRecognizer
    {
        public event EventHandler<PointerEventArgs>? PointerEntered;
        public event EventHandler<PointerEventArgs>? PointerExited;
        internal void SendPointerEntered(View sender) => PointerEntered?.Invoke(sender, new PointerEventArgs());
        internal void SendPointerExited(View sender) => PointerExited?.Invoke(sender, new PointerEventArgs());
    }

    /// <summary>
    /// These args carry nothing here, unlike MAUI's PointerEventArgs, whose GetPosition gives where
    /// the pointer is.
    /// </summary>
    public sealed class PointerEventArgs : EventArgs { }
}

namespace Microsoft.Maui.Controls.Shapes
{
    public abstract class Shape : View { }

    public sealed class RoundRectangle : Shape
    {
        /// <summary>
        /// A plain property here, where MAUI's RoundRectangle makes CornerRadius bindable.
        /// </summary>
        public CornerRadius CornerRadius { get; set; }
    }
}

namespace Microsoft.Maui.Controls.Xaml
{
    public enum XamlCompilationOptions { Skip = 1, Compile = 2 }

    [AttributeUsage(AttributeTargets.Class | AttributeTargets.Assembly | AttributeTargets.Module)]
    public sealed class XamlCompilationAttribute(XamlCompilationOptions xamlCompilationOptions) : Attribute
    {
        public XamlCompilationOptions XamlCompilationOptions { get; } = xamlCompilationOptions;
    }
}
