/*
 * Pairs two strings, value and display, each starting empty rather than null.
 */
namespace Ralmefen.Configuration.Editor.Controls.Primitives.Models
{
    public class DropdownItem
    {
        public string value { get; set; } = string.Empty;
        public string display { get; set; } = string.Empty;
    }
}
