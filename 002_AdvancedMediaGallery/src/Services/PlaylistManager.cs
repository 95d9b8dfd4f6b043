/*
 * Loads and saves the whole list of playlists as one indented JSON file beside the executable. A
 * missing, empty or unreadable file gives an empty list, and errors on load or save are logged
 * rather than thrown.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text.Json;
using AdvancedMediaGallery.Models;

namespace AdvancedMediaGallery.Services;

public sealed class PlaylistManager
{
    private readonly ErrorLogger _logger;
    private readonly string _path = Path.Combine(AppContext.BaseDirectory, "playlists.json");

    public PlaylistManager(ErrorLogger logger)
    {
        _logger = logger;
    }

    public List<Playlist> Load()
    {
        try
        {
            if (!File.Exists(_path))
                return new List<Playlist>();

            return JsonSerializer.Deserialize<List<Playlist>>(File.ReadAllText(_path)) ?? new List<Playlist>();
        }
        catch (Exception ex)
        {
            _logger.Log("Failed to load playlists.", ex);
            return new List<Playlist>();
        }
    }

    /// <summary>
    /// Replaces the file with exactly the given playlists; nothing is merged with what was stored
    /// before.
    /// </summary>
    public void Save(IEnumerable<Playlist> playlists)
    {
        try
        {
            File.WriteAllText(_path, JsonSerializer.Serialize(playlists, new JsonSerializerOptions
            {
                WriteIndented = true
            }));
        }
        catch (Exception ex)
        {
            _logger.Log("Failed to save playlists.", ex);
        }
    }
}
