// Stand-in for MAUI's XamlG build step: for each .xaml with x:Class it emits the partial class's
// x:Name fields and an InitializeComponent() that loads the embedded XAML at run time
// (Microsoft.Maui.Controls.Xaml.XamlLoader in the stand-in runtime) and assigns the fields.
using System.IO;
using System.Linq;
using System.Text;
using System.Xml.Linq;
using Microsoft.CodeAnalysis;
using Microsoft.CodeAnalysis.Text;

namespace XamlGenerator
{
    /// <summary>
    /// Fields go only to named elements in the MAUI namespace that are outside any DataTemplate,
    /// and are typed as Microsoft.Maui.Controls classes. Unlike MAUI's own generator, named
    /// elements from other XML namespaces get no field, and x:FieldModifier is ignored, so every
    /// field is private.
    /// </summary>
    [Generator]
    public sealed class XamlClassGenerator : IIncrementalGenerator
    {
        const string X = "http://schemas.microsoft.com/winfx/2009/xaml";
        const string Maui = "http://schemas.microsoft.com/dotnet/2021/maui";

        public void Initialize(IncrementalGeneratorInitializationContext context)
        {
            var files = context.AdditionalTextsProvider
                .Where(f => f.Path.EndsWith(".xaml", System.StringComparison.OrdinalIgnoreCase))
                .Select((f, ct) => (Name: Path.GetFileName(f.Path), Text: f.GetText(ct)?.ToString()));
            context.RegisterSourceOutput(files, (spc, file) =>
            {
                if (file.Text is null) return;
                var root = XDocument.Parse(file.Text).Root!;
                var cls = (string?)root.Attribute(XName.Get("Class", X));
                if (cls is null) return;
                var dot = cls.LastIndexOf('.');
                var sb = new StringBuilder("#nullable disable\n");
                sb.Append("namespace ").Append(cls.Substring(0, dot)).Append("\n{\n    partial class ").Append(cls.Substring(dot + 1)).Append("\n    {\n");
                var named = root.Descendants()
                    .Where(e => e.Name.NamespaceName == Maui && !e.Name.LocalName.Contains(".")
                                && e.Attribute(XName.Get("Name", X)) is not null
                                && !e.Ancestors().Any(a => a.Name.LocalName == "DataTemplate"))
                    .Select(e => (Type: "global::Microsoft.Maui.Controls." + e.Name.LocalName, Name: (string)e.Attribute(XName.Get("Name", X))!))
                    .ToList();
                foreach (var (type, name) in named)
                    sb.Append("        private ").Append(type).Append(' ').Append(name).Append(";\n");
                sb.Append("\n        private void InitializeComponent()\n        {\n");
                sb.Append("            var names = global::Microsoft.Maui.Controls.Xaml.XamlLoader.Load(this, typeof(")
                  .Append(cls.Substring(dot + 1)).Append("), \"").Append(file.Name).Append("\");\n");
                foreach (var (type, name) in named)
                    sb.Append("            ").Append(name).Append(" = (").Append(type).Append(")names[\"").Append(name).Append("\"];\n");
                sb.Append("        }\n    }\n}\n");
                spc.AddSource(cls + ".xaml.g.cs", SourceText.From(sb.ToString(), Encoding.UTF8));
            });
        }
    }
}
