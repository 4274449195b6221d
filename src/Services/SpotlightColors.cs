namespace Ralmefen.Configuration.Editor.Controls.Services;

/// <summary>The spotlight colour: the theme's primary colour from the application's resources.</summary>
public static class SpotlightColors
{
    public static Color Current =>
        Application.Current?.RequestedTheme == AppTheme.Dark
            ? Res("PrimaryDark", Color.FromArgb("#6B3FE0"))
            : Res("Primary", Color.FromArgb("#512BD4"));

    private static Color Res(string key, Color fallback) =>
        Application.Current?.Resources.TryGetValue(key, out var v) == true && v is Color c ? c : fallback;
}
