/*
 * Describes a tab as a title plus an optional view and an optional delegate that builds a view.
 */
using System;
using Microsoft.Maui.Controls;

namespace Ralmefen.Configuration.Editor.Controls.Primitives.Models
{
    /// <summary>
    /// A child element placed inside a TabItem in XAML is assigned to Content.
    /// </summary>
    [ContentProperty(nameof(Content))]
    public class TabItem
    {
        public View? Content { get; set; }
        public Func<View>? ContentFactory { get; set; }
        public string Title { get; set; } = string.Empty;
    }
}
