namespace AdvancedMediaGallery;

/// <summary>
/// The product name (also the log file name) and the main window title with the installed version.
/// </summary>
public static class AppInfo
{
    public const string Name = "MelmeDor";

    public const string TitleVersion = Name + " 1.015.26";
}
