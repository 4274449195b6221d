// Stand-in for MAUI's XAML inflation: loads an x:Class's embedded .xaml at run time into the instance.
// Elements of the MAUI namespace, attribute values converted to the property's type, property elements,
// attached and content properties, x:Class event handlers, {Binding}, {StaticResource}, {AppThemeBinding},
// {x:Reference} and DataTemplates.
using System.Collections;
using System.Globalization;
using System.Reflection;
using System.Xml.Linq;
using Microsoft.Maui.Controls.Shapes;
using Microsoft.Maui.Graphics;

namespace Microsoft.Maui.Controls.Xaml;

public static class XamlLoader
{
    const string X = "http://schemas.microsoft.com/winfx/2009/xaml";
    /// <summary>
    /// Element names are looked up by local name only, among the public types of these two
    /// namespaces plus Color, whatever their XML namespace; MAUI XAML also resolves clr-namespace
    /// prefixes, so a custom control declared through such a prefix gives Unknown XAML element
    /// here.
    /// </summary>
    static readonly Dictionary<string, Type> Types = typeof(Element).Assembly.GetExportedTypes()
        .Where(t => t.Namespace is "Microsoft.Maui.Controls" or "Microsoft.Maui.Controls.Shapes")
        .Append(typeof(Color)).ToDictionary(t => t.Name);

    sealed class Scope(object root)
    {
        public object Root { get; } = root;
        public Dictionary<string, object> Names { get; } = [];
    }

    /// <summary>Loads the embedded XAML named by the resource into root; returns its x:Name scope.</summary>
    public static IReadOnlyDictionary<string, object> Load(object root, Type type, string resourceName)
    {
        using var stream = type.Assembly.GetManifestResourceStream(resourceName)
            ?? throw new InvalidOperationException($"XAML resource {resourceName} not found");
        var scope = new Scope(root);
        Build(XDocument.Load(stream).Root!, scope, root);
        if (root is Element element) element.NameScope = scope.Names;
        return scope.Names;
    }

    static object Build(XElement xml, Scope scope, object? instance = null)
    {
        var type = instance?.GetType() ?? TypeOf(xml);
        if (type == typeof(DataTemplate)) return Template(xml.Elements().Single(), scope);
        var attributes = xml.Attributes().Where(a => !a.IsNamespaceDeclaration && a.Name.NamespaceName != X).ToList();
        if (!xml.HasElements && attributes.Count == 0 && xml.Value.Trim() is { Length: > 0 } text) return ConvertFromString(text, type)!;
        var obj = instance ?? Activator.CreateInstance(type)!;
        if (xml.Attribute(XName.Get("Name", X)) is { } name) scope.Names[name.Value] = obj;
        foreach (var attribute in attributes)
            SetMember(obj, attribute.Name.LocalName, attribute.Value, scope);
        foreach (var child in xml.Elements())
        {
            if (child.Name.LocalName.Split('.') is [var owner, var member])
            {
                var property = obj.GetType().GetProperty(member);
                var values = child.Elements().Select(e => Build(e, scope)).ToList();
                if (property?.GetValue(obj) is IList list) values.ForEach(v => list.Add(v));
                else Assign(obj, property is not null && TypeOf(owner).IsInstanceOfType(obj) ? obj.GetType() : TypeOf(owner), member, values.Single(), scope);
            }
            else AddContent(obj, Build(child, scope), child, scope);
        }
        return obj;
    }

    static Type TypeOf(XElement xml) => TypeOf(xml.Name.LocalName);
    /// <summary>
    /// Load errors come out as InvalidOperationException or the parsers' own exceptions, not as
    /// MAUI's XamlParseException with line information.
    /// </summary>
    static Type TypeOf(string name) => Types.TryGetValue(name, out var t) ? t : throw new InvalidOperationException($"Unknown XAML element {name}");

    static DataTemplate Template(XElement content, Scope scope) => new(() => Build(content, scope));

    static void AddContent(object parent, object child, XElement xml, Scope scope)
    {
        if (parent is ResourceDictionary dictionary)
        {
            dictionary[xml.Attribute(XName.Get("Key", X))!.Value] = child;
            return;
        }
        var name = parent.GetType().GetCustomAttribute<ContentPropertyAttribute>(true)!.Name;
        var content = parent.GetType().GetProperty(name)!.GetValue(parent);
        if (content is Layout layout) layout.Add((IView)child);
        else if (content is IList list) list.Add(child);
        else Assign(parent, parent.GetType(), name, child, scope);
    }

    static void SetMember(object obj, string name, string text, Scope scope)
    {
        var parts = name.Split('.');
        var owner = parts.Length == 2 ? TypeOf(parts[0]) : obj.GetType();
        name = parts[^1];
        if (parts.Length == 1 && obj.GetType().GetEvent(name) is { } ev)
        {
            var method = scope.Root.GetType().GetMethod(text, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic)!;
            ev.AddEventHandler(obj, Delegate.CreateDelegate(ev.EventHandlerType!, scope.Root, method));
            return;
        }
        object value = text;
        if (text.StartsWith('{')) value = Markup.Parse(text, out _);
        Assign(obj, owner, name, value, scope);
    }

    /// <summary>Sets a property from XAML, in document order: a binding is set on it, text is converted.</summary>
    static void Assign(object obj, Type owner, string name, object value, Scope scope)
    {
        var bindable = owner.GetField(name + "Property", BindingFlags.Public | BindingFlags.Static | BindingFlags.FlattenHierarchy)?.GetValue(null) as BindableProperty;
        var clr = owner.GetProperty(name);
        var type = bindable?.ReturnType ?? clr?.PropertyType ?? throw new InvalidOperationException($"{owner.Name} has no property {name}");
        if (value is Markup markup) value = markup.Evaluate(scope, obj)!;
        if (value is BindingBase binding && bindable is not null && !typeof(BindingBase).IsAssignableFrom(type))
            ((BindableObject)obj).SetBinding(bindable, binding);
        else Set(obj, bindable, clr, BindingBase.ConvertTo(value, type));
    }

    static void Set(object obj, BindableProperty? bindable, PropertyInfo? clr, object? value)
    {
        if (bindable is not null && obj is BindableObject b) b.SetValue(bindable, value);
        else clr!.SetValue(obj, value);
    }

    /// <summary>Converts an attribute's text to the property's type, as MAUI's type converters do.</summary>
    public static object? ConvertFromString(string text, Type type)
    {
        type = Nullable.GetUnderlyingType(type) ?? type;
        var numbers = () => text.Split(',').Select(n => double.Parse(n.Trim(), CultureInfo.InvariantCulture)).ToArray();
        if (type == typeof(string) || type == typeof(object)) return text;
        if (type.IsEnum) return Enum.Parse(type, text, true);
        if (type == typeof(Color)) return Color.Parse(text);
        if (typeof(Brush).IsAssignableFrom(type)) return new SolidColorBrush(Color.Parse(text));
        if (type == typeof(LayoutOptions)) return typeof(LayoutOptions).GetProperty(text)!.GetValue(null);
        if (type == typeof(Thickness))
            return numbers() switch { [var u] => new Thickness(u), [var h, var v] => new Thickness(h, v), var n => new Thickness(n[0], n[1], n[2], n[3]) };
        if (type == typeof(ColumnDefinitionCollection))
        {
            var columns = new ColumnDefinitionCollection();
            columns.AddRange(text.Split(',').Select(t => new ColumnDefinition(GridLengthOf(t.Trim()))));
            return columns;
        }
        if (type == typeof(RowDefinitionCollection))
        {
            var rows = new RowDefinitionCollection();
            rows.AddRange(text.Split(',').Select(t => new RowDefinition(GridLengthOf(t.Trim()))));
            return rows;
        }
        // Only RoundRectangle with a radius is parsed here, unlike MAUI's shape converter, which
        // also takes forms such as Rectangle and Ellipse.
        if (type == typeof(Shape))
            return text.Split(' ', StringSplitOptions.RemoveEmptyEntries) switch
            {
                ["RoundRectangle", var r] => new RoundRectangle { CornerRadius = double.Parse(r, CultureInfo.InvariantCulture) },
                _ => throw new FormatException($"Unknown shape {text}"),
            };
        // Types not listed above fall through to Convert.ChangeType, which handles primitives
        // only; MAUI also uses the TypeConverter declared on the property or its type.
        return Convert.ChangeType(text, type, CultureInfo.InvariantCulture);
    }

    static GridLength GridLengthOf(string text) => text switch
    {
        "Auto" => GridLength.Auto,
        "*" => GridLength.Star,
        _ when text.EndsWith('*') => new GridLength(double.Parse(text[..^1], CultureInfo.InvariantCulture), GridUnitType.Star),
        _ => new GridLength(double.Parse(text, CultureInfo.InvariantCulture)),
    };

    /// <summary>A parsed markup extension: {Name positional, Key=Value, ...}, values possibly nested.</summary>
    sealed class Markup
    {
        public string Name = "";
        public object? Positional;
        public Dictionary<string, object> Values = [];

        public static Markup Parse(string text, out int end)
        {
            var markup = new Markup();
            var i = 1;
            while (i < text.Length && !char.IsWhiteSpace(text[i]) && text[i] != '}') markup.Name += text[i++];
            while (i < text.Length && text[i] != '}')
            {
                while (text[i] is ' ' or ',') i++;
                if (text[i] == '}') break;
                var start = i;
                while (text[i] is not ('=' or ',' or '}' or '{')) i++;
                var key = text[start..i].Trim();
                object item;
                if (text[i] == '=') i++;
                else key = "";
                while (text[i] == ' ') i++;
                if (text[i] == '{')
                {
                    item = Parse(text[i..], out var used);
                    i += used;
                }
                else if (key.Length == 0) item = text[start..i].Trim();
                else
                {
                    var valueStart = i;
                    while (text[i] is not (',' or '}')) i++;
                    item = text[valueStart..i].Trim();
                }
                if (key.Length == 0) markup.Positional = item;
                else markup.Values[key] = item;
            }
            end = i + 1;
            return markup;
        }

        object? Value(string key, Scope scope, object target) => Values.TryGetValue(key, out var v) ? v is Markup m ? m.Evaluate(scope, target) : v : null;

        /// <summary>
        /// Only Binding's Path, Mode and Source are read; keys such as Converter or StringFormat,
        /// which MAUI applies, are parsed and then ignored. Extensions other than these four,
        /// DynamicResource among them, throw here rather than resolve as in MAUI.
        /// </summary>
        public object? Evaluate(Scope scope, object target) => Name switch
        {
            "Binding" => new Binding((string?)Positional ?? (string?)Value("Path", scope, target) ?? ".",
                Value("Mode", scope, target) is string mode ? Enum.Parse<BindingMode>(mode) : BindingMode.Default, Value("Source", scope, target)),
            "x:Reference" => scope.Names[(string)(Positional ?? Values["Name"])],
            "StaticResource" => Resource((string)(Positional ?? Values["Key"]), target),
            "AppThemeBinding" => new AppThemeBinding { Light = Value("Light", scope, target), Dark = Value("Dark", scope, target), Default = Value("Default", scope, target) },
            _ => throw new InvalidOperationException($"Unknown markup extension {Name}"),
        };

        /// <summary>The element's resources up its parents, then the application's; a missing key throws, as in MAUI.</summary>
        static object Resource(string key, object target)
        {
            for (var e = target as Element; e is not null; e = e.Parent)
                if (e is VisualElement v && v.Resources.TryGetValue(key, out var found)) return found;
            if (Application.Current?.Resources.TryGetValue(key, out var appValue) == true) return appValue;
            throw new InvalidOperationException($"StaticResource not found for key {key}");
        }
    }
}
