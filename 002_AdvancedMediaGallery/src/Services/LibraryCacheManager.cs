/*
 * Keeps the media library as a JSON array of MediaItem in library-cache.json beside the
 * executable. Load returns an empty list when the file is missing, holds JSON null, or cannot be
 * read or parsed. Save logs its failures and does not rethrow them.
 */
using System.IO;
using System.Text.Json;
using AdvancedMediaGallery.Models;

namespace AdvancedMediaGallery.Services;

public sealed class LibraryCacheManager
{
    private readonly ErrorLogger _logger;
    private readonly string _path = Path.Combine(AppContext.BaseDirectory, "library-cache.json");

    public LibraryCacheManager(ErrorLogger logger)
    {
        _logger = logger;
    }

    public List<MediaItem> Load()
    {
        try
        {
            if (!File.Exists(_path))
            {
                return [];
            }

            return JsonSerializer.Deserialize<List<MediaItem>>(File.ReadAllText(_path)) ?? [];
        }
        catch (Exception ex)
        {
            _logger.Log("Failed to load cached media library.", ex);
            return [];
        }
    }

    public void Save(IEnumerable<MediaItem> items)
    {
        try
        {
            File.WriteAllText(_path, JsonSerializer.Serialize(items.ToList(), new JsonSerializerOptions
            {
                WriteIndented = true
            }));
        }
        catch (Exception ex)
        {
            // The failure is only logged, and only when logging is enabled, so the caller is not
            // told that the cache file was not written.
            _logger.Log("Failed to save cached media library.", ex);
        }
    }
}
