/*
 * Reads theme colors from the application's resources by key, using the fallback when there is no
 * current application or the resource is not a SolidColorBrush; Brush wraps the result in a new
 * brush.
 */
using System.Windows;
using System.Windows.Media;

namespace AdvancedMediaGallery.Services;

public static class ThemeResourceHelper
{
    public static Color Color(string key, Color fallback)
    {
        return Application.Current?.Resources[key] is SolidColorBrush brush ? brush.Color : fallback;
    }

    public static SolidColorBrush Brush(string key, Color fallback)
    {
        return new SolidColorBrush(Color(key, fallback));
    }
}
