using System.IO;
using System.Text.Json;
using AdvancedMediaGallery.Models;

namespace AdvancedMediaGallery.Services;

/// <summary>
/// Stores user-edited video details in a JSON file beside the executable, keyed by file path
/// without regard to case.
/// </summary>
public sealed class VideoMetadataManager
{
	private readonly ErrorLogger _logger;
	private readonly string _path = Path.Combine(AppContext.BaseDirectory, "video-metadata.json");
	private Dictionary<string, VideoUserMetadata> _metadata = new(StringComparer.OrdinalIgnoreCase);
	private bool _loadFailed;

	public VideoMetadataManager(ErrorLogger logger)
	{
		_logger = logger;
		Load();
	}

	public void ApplyTo(IEnumerable<MediaItem> items)
	{
		foreach (var item in items.Where(i => i.MediaType == MediaType.Video))
		{
			// Only videos that have saved details are overwritten; all others keep their current
			// values.
			if (_metadata.TryGetValue(item.FilePath, out var meta))
			{
				item.Title = meta.Title;
				item.Caption = meta.Caption;
				item.UserDate = meta.UserDate;
				item.Time = meta.Time;
				item.Category = meta.Category;
				item.SubCategory = meta.SubCategory;
			}
		}
	}

	public void SaveVideo(MediaItem item)
	{
		// Every save replaces the whole entry for the path and writes the full file at once, unless
		// the file could not be read.
		_metadata[item.FilePath] = new VideoUserMetadata
		{
			Title = item.Title.Trim(),
			Caption = item.Caption.Trim(),
			UserDate = item.UserDate,
			Time = item.Time.Trim(),
			Category = item.Category.Trim(),
			SubCategory = item.SubCategory.Trim()
		};
		Save();
	}

	public void DeleteVideo(MediaItem item)
	{
		if (_metadata.Remove(item.FilePath))
		{
			Save();
		}
	}

	public void Load()
	{
		_loadFailed = false;
		try
		{
			if (!File.Exists(_path))
			{
				return;
			}

			// The entries are copied into a new case-insensitive dictionary.
			_metadata = new(StringComparer.OrdinalIgnoreCase);
			foreach (var (path, meta) in JsonSerializer.Deserialize<Dictionary<string, VideoUserMetadata>>(File.ReadAllText(_path)) ?? new())
				_metadata[path] = meta;
		}
		catch (Exception ex)
		{
			_logger.Log("Failed to load video metadata.", ex);
			_metadata = new(StringComparer.OrdinalIgnoreCase);
			_loadFailed = true;
		}
	}

	private void Save()
	{
		// A file that could not be read is not overwritten, so its stored entries are not lost.
		if (_loadFailed) return;
		try
		{
			File.WriteAllText(_path, JsonSerializer.Serialize(_metadata, new JsonSerializerOptions { WriteIndented = true }));
		}
		catch (Exception ex)
		{
			_logger.Log("Failed to save video metadata.", ex);
		}
	}
}
