/*
 * Keeps user-entered photo metadata (caption, date, category, subcategory and location) in a JSON
 * file beside the executable, keyed by file path. The constructor loads the file, and ApplyTo
 * copies the stored values onto photo items. SavePhoto and DeletePhoto update the in-memory map
 * and then rewrite the file. When the file is missing, captions from an older captions-only file
 * are imported and saved in the new format.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.Json;
using AdvancedMediaGallery.Models;

namespace AdvancedMediaGallery.Services;

public sealed class PhotoMetadataManager
{
    private readonly ErrorLogger _logger;
    private readonly string _path = Path.Combine(AppContext.BaseDirectory, "photo-metadata.json");
    /// <summary>
    /// Keys are file paths compared case-insensitively, so paths that differ only in letter case
    /// share one entry.
    /// </summary>
    private Dictionary<string, PhotoUserMetadata> _metadata = new(StringComparer.OrdinalIgnoreCase);
    /// <summary>
    /// Set when the file exists but could not be read or parsed; it blocks saves until a later Load
    /// succeeds.
    /// </summary>
    private bool _loadFailed;

    public PhotoMetadataManager(ErrorLogger logger)
    {
        _logger = logger;
        Load();
    }

    /// <summary>
    /// Only photos that have a stored entry are changed, and all five fields are overwritten from
    /// that entry; other items are left untouched.
    /// </summary>
    public void ApplyTo(IEnumerable<MediaItem> items)
    {
        foreach (var item in items.Where(i => i.MediaType == MediaType.Photo))
        {
            if (!_metadata.TryGetValue(item.FilePath, out var values))
                continue;

            item.Caption = values.Caption;
            item.UserDate = values.UserDate;
            item.Category = values.Category;
            item.SubCategory = values.SubCategory;
            item.ManualLocation = values.ManualLocation;
        }
    }

    /// <summary>
    /// Replaces any earlier entry for the same path, storing the text fields trimmed.
    /// </summary>
    public void SavePhoto(MediaItem item)
    {
        _metadata[item.FilePath] = new PhotoUserMetadata
        {
            Caption = item.Caption.Trim(),
            UserDate = item.UserDate,
            Category = item.Category.Trim(),
            SubCategory = item.SubCategory.Trim(),
            ManualLocation = item.ManualLocation.Trim()
        };
        // Every change rewrites the whole file, unless it could not be read. Failures are only logged.
        Save();
    }

    /// <summary>
    /// The file is rewritten only when an entry for that path actually existed.
    /// </summary>
    public void DeletePhoto(MediaItem item)
    {
        if (_metadata.Remove(item.FilePath))
            Save();
    }

    /// <summary>
    /// Each call first clears _loadFailed, so a later successful reload lets saves resume. A
    /// missing file is not treated as a failure: the current map is kept and the import of old
    /// captions runs instead.
    /// </summary>
    public void Load()
    {
        _loadFailed = false;
        try
        {
            if (!File.Exists(_path))
            {
                TryImportOldCaptions();
                return;
            }

            var json = File.ReadAllText(_path);
            // The entries are copied into a new case-insensitive dictionary.
            _metadata = new Dictionary<string, PhotoUserMetadata>(StringComparer.OrdinalIgnoreCase);
            foreach (var (path, values) in JsonSerializer.Deserialize<Dictionary<string, PhotoUserMetadata>>(json) ?? new())
                _metadata[path] = values;
        }
        catch (Exception ex)
        {
            _logger.Log("Failed to load photo metadata.", ex);
            _metadata = new Dictionary<string, PhotoUserMetadata>(StringComparer.OrdinalIgnoreCase);
            _loadFailed = true;
        }
    }

    /// <summary>
    /// Imported captions are added on top of whatever the map already holds and saved right away,
    /// so once that save succeeds, later loads read the new file rather than importing again. A
    /// read or parse failure is only logged.
    /// </summary>
    private void TryImportOldCaptions()
    {
        try
        {
            var oldPath = Path.Combine(AppContext.BaseDirectory, "photo-captions.json");
            if (!File.Exists(oldPath))
                return;

            var captions = JsonSerializer.Deserialize<Dictionary<string, string>>(File.ReadAllText(oldPath));
            if (captions == null)
                return;

            foreach (var (path, caption) in captions)
                _metadata[path] = new PhotoUserMetadata { Caption = caption };

            Save();
        }
        catch (Exception ex)
        {
            _logger.Log("Failed to import old photo captions.", ex);
        }
    }

    private void Save()
    {
        // A file that could not be read is not overwritten, so its stored entries are not lost.
        if (_loadFailed) return;
        try
        {
            File.WriteAllText(_path, JsonSerializer.Serialize(_metadata, new JsonSerializerOptions
            {
                WriteIndented = true
            }));
        }
        catch (Exception ex)
        {
            _logger.Log("Failed to save photo metadata.", ex);
        }
    }
}
