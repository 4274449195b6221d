// Stand-in for MAUI's bindable property system: BindableProperty, BindableObject and bindings
// (Binding, AppThemeBinding), with defaults, change callbacks, binding modes and two-way write-back.
using System.ComponentModel;
using System.Reflection;
using Microsoft.Maui.ApplicationModel;
using Microsoft.Maui.Graphics;

namespace Microsoft.Maui.Controls;

public enum BindingMode { Default, TwoWay, OneWay, OneWayToSource, OneTime }

public sealed class BindableProperty
{
    public delegate void BindingPropertyChangedDelegate(BindableObject bindable, object oldValue, object newValue);
    public delegate object CreateDefaultValueDelegate(BindableObject bindable);

    public string PropertyName { get; private init; } = "";
    public Type ReturnType { get; private init; } = typeof(object);
    public Type DeclaringType { get; private init; } = typeof(object);
    public object? DefaultValue { get; private init; }
    public BindingMode DefaultBindingMode { get; private init; }
    internal BindingPropertyChangedDelegate? PropertyChanged { get; private init; }
    internal CreateDefaultValueDelegate? DefaultValueCreator { get; private init; }

    /// <summary>
    /// Create takes no validateValue, coerceValue or propertyChanging callbacks here, so values are
    /// stored without the validation and coercion MAUI would run on them.
    /// </summary>
    public static BindableProperty Create(string propertyName, Type returnType, Type declaringType, object? defaultValue = null,
        BindingMode defaultBindingMode = BindingMode.OneWay, BindingPropertyChangedDelegate? propertyChanged = null,
        CreateDefaultValueDelegate? defaultValueCreator = null) => new()
    {
        PropertyName = propertyName, ReturnType = returnType, DeclaringType = declaringType,
        DefaultValue = defaultValue ?? (returnType.IsValueType ? Activator.CreateInstance(returnType) : null),
        DefaultBindingMode = defaultBindingMode == BindingMode.Default ? BindingMode.OneWay : defaultBindingMode,
        PropertyChanged = propertyChanged, DefaultValueCreator = defaultValueCreator,
    };

    public static BindableProperty CreateAttached(string propertyName, Type returnType, Type declaringType, object? defaultValue = null,
        BindingMode defaultBindingMode = BindingMode.OneWay, BindingPropertyChangedDelegate? propertyChanged = null) =>
        Create(propertyName, returnType, declaringType, defaultValue, defaultBindingMode, propertyChanged);
}

public class BindableObject : INotifyPropertyChanged
{
    readonly Dictionary<BindableProperty, object?> _values = new();
    readonly Dictionary<BindableProperty, BindingBase> _bindings = new();
    bool _ownBindingContext;

    public static readonly BindableProperty BindingContextProperty = BindableProperty.Create(nameof(BindingContext), typeof(object),
        typeof(BindableObject), propertyChanged: (b, _, _) => b.OnBindingContextChanged());

    public event PropertyChangedEventHandler? PropertyChanged;

    public object? BindingContext
    {
        get => GetValue(BindingContextProperty);
        set { _ownBindingContext = value is not null; SetValueCore(BindingContextProperty, value); }
    }

    internal void InheritBindingContext(object? context)
    {
        if (!_ownBindingContext) SetValueCore(BindingContextProperty, context);
    }

    protected virtual void OnBindingContextChanged()
    {
        foreach (var binding in _bindings.Values) binding.OnContextChanged();
    }

    public object GetValue(BindableProperty property)
    {
        if (_values.TryGetValue(property, out var value)) return value!;
        if (property.DefaultValueCreator is null) return property.DefaultValue!;
        return _values[property] = property.DefaultValueCreator(this);
    }

    /// <summary>Set from code: a one-way binding on the property gives way, as in MAUI.</summary>
    public void SetValue(BindableProperty property, object? value)
    {
        if (_bindings.TryGetValue(property, out var binding) && binding.EffectiveMode(property) is BindingMode.OneWay or BindingMode.OneTime)
            RemoveBinding(property);
        SetValueCore(property, value);
    }

    internal void SetValueCore(BindableProperty property, object? value)
    {
        var old = GetValue(property);
        if (Equals(old, value)) return;
        _values[property] = value;
        if (_bindings.TryGetValue(property, out var binding)) binding.OnTargetChanged();
        OnPropertyChanged(property.PropertyName);
        property.PropertyChanged?.Invoke(this, old, value!);
    }

    public void SetBinding(BindableProperty property, BindingBase binding)
    {
        RemoveBinding(property);
        binding = binding.Attach(this, property);
        _bindings[property] = binding;
        binding.Apply();
    }

    public void RemoveBinding(BindableProperty property)
    {
        if (_bindings.Remove(property, out var old)) old.Detach();
    }

    public void SetAppThemeColor(BindableProperty targetProperty, Color light, Color dark) =>
        SetBinding(targetProperty, new AppThemeBinding { Light = light, Dark = dark });

    protected virtual void OnPropertyChanged(string? propertyName = null)
    {
        PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
        Element.OnLayoutPropertyChanged(this, propertyName);
    }
}

public abstract class BindingBase
{
    public BindingMode Mode { get; set; }
    private protected BindableObject Target = null!;
    private protected BindableProperty Property = null!;

    internal BindingMode EffectiveMode(BindableProperty property) => Mode == BindingMode.Default ? property.DefaultBindingMode : Mode;

    /// <summary>A binding object may be shared (styles, templates); each target gets its own copy.</summary>
    internal BindingBase Attach(BindableObject target, BindableProperty property)
    {
        var copy = (BindingBase)MemberwiseClone();
        copy.Target = target;
        copy.Property = property;
        return copy;
    }

    internal abstract void Apply();
    internal virtual void Detach() { }
    internal virtual void OnContextChanged() { }
    internal virtual void OnTargetChanged() { }

    internal static object? ConvertTo(object? value, Type type)
    {
        if (value is null) return type.IsValueType && Nullable.GetUnderlyingType(type) is null ? Activator.CreateInstance(type) : null;
        if (type.IsInstanceOfType(value)) return value;
        if (value is string text) return Xaml.XamlLoader.ConvertFromString(text, type);
        if (type == typeof(string)) return value.ToString();
        if (value is Color color && typeof(Brush).IsAssignableFrom(type)) return new SolidColorBrush(color);
        return Convert.ChangeType(value, Nullable.GetUnderlyingType(type) ?? type, System.Globalization.CultureInfo.InvariantCulture);
    }
}

/// <summary>
/// This Binding has no Converter, StringFormat, FallbackValue or TargetNullValue, so a source value
/// reaches the target only through ConvertTo.
/// </summary>
public sealed class Binding : BindingBase
{
    public string Path { get; set; } = ".";
    public object? Source { get; set; }
    object? _source;
    bool _updating;

    public Binding(string path, BindingMode mode = BindingMode.Default, object? source = null)
    {
        Path = path; Mode = mode; Source = source;
    }

    internal override void Apply()
    {
        Detach();
        _source = Source ?? Target.BindingContext;
        if (_source is INotifyPropertyChanged notifying) notifying.PropertyChanged += OnSourceChanged;
        if (EffectiveMode(Property) == BindingMode.OneWayToSource) OnTargetChanged();
        else if (_source is not null) PushToTarget();
    }

    internal override void Detach()
    {
        if (_source is INotifyPropertyChanged notifying) notifying.PropertyChanged -= OnSourceChanged;
        _source = null;
    }

    internal override void OnContextChanged()
    {
        if (Source is null) Apply();
    }

    /// <summary>
    /// Path is read as a single property name of the source, so a dotted or indexed path finds no
    /// property and reads as null; MAUI walks each step of such a path.
    /// </summary>
    PropertyInfo? SourceProperty => Path is "." or "" ? null : _source?.GetType().GetProperty(Path);

    /// <summary>Reads the path off an object: ItemDisplayBinding uses this on each picker item.</summary>
    internal object? ValueOf(object? source) =>
        Path is "." or "" || source is null ? source : source.GetType().GetProperty(Path)?.GetValue(source);

    void OnSourceChanged(object? sender, PropertyChangedEventArgs e)
    {
        if (EffectiveMode(Property) is BindingMode.OneWay or BindingMode.TwoWay && (string.IsNullOrEmpty(e.PropertyName) || e.PropertyName == Path))
            PushToTarget();
    }

    void PushToTarget()
    {
        if (_updating) return;
        _updating = true;
        try { Target.SetValueCore(Property, ConvertTo(ValueOf(_source), Property.ReturnType)); }
        finally { _updating = false; }
    }

    internal override void OnTargetChanged()
    {
        if (_updating || EffectiveMode(Property) is not (BindingMode.TwoWay or BindingMode.OneWayToSource) || SourceProperty is not { CanWrite: true } prop) return;
        _updating = true;
        try { prop.SetValue(_source, ConvertTo(Target.GetValue(Property), prop.PropertyType)); }
        finally { _updating = false; }
    }
}

/// <summary>{AppThemeBinding Light=..., Dark=...}: the value follows the application's theme.</summary>
public sealed class AppThemeBinding : BindingBase
{
    public object? Light { get; set; }
    public object? Dark { get; set; }
    public object? Default { get; set; }
    Application? _app;

    internal override void Apply()
    {
        Detach();
        _app = Application.Current;
        if (_app is not null) _app.RequestedThemeChanged += OnThemeChanged;
        var dark = _app?.RequestedTheme == AppTheme.Dark;
        Target.SetValueCore(Property, ConvertTo((dark ? Dark : Light) ?? Default, Property.ReturnType));
    }

    /// <summary>
    /// In this stub RequestedThemeChanged is raised only when Application.UserAppTheme changes the
    /// effective theme, so nothing else re-applies the binding; in MAUI a change of the system
    /// theme also does.
    /// </summary>
    void OnThemeChanged(object? sender, AppThemeChangedEventArgs e) => Apply();

    internal override void Detach()
    {
        if (_app is not null) _app.RequestedThemeChanged -= OnThemeChanged;
        _app = null;
    }
}
