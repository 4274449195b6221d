/*
 * A resource dictionary whose entries InitializeComponent loads from markup when constructed.
 */
namespace Ralmefen.Configuration.Editor.Controls.Themes;

public partial class ControlsTheme : ResourceDictionary
{
    public ControlsTheme()
    {
        InitializeComponent();
    }
}
