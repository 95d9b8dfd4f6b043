/*
 * Holds application settings as mutable properties whose defaults let a new instance work without
 * any saved values. These defaults cover folders, startup page, page sizes, slideshow interval,
 * categories, backup options and video conversion.
 */
namespace AdvancedMediaGallery.Models;

public sealed class AppConfig
{
	public string MusicDirectory { get; set; } = "";
	public string VideoDirectory { get; set; } = "";
	public string PhotoDirectory { get; set; } = "";
	public string CombinedMediaDirectory { get; set; } = "";
	public List<string> AdditionalPhotoDirectories { get; set; } = new();
	public List<string> AdditionalVideoDirectories { get; set; } = new();
	public string WallpaperPath { get; set; } = "";
	public string DefaultStartupPage { get; set; } = "Home";
	public bool DarkMode { get; set; } = true;
	public int SlideshowIntervalSeconds { get; set; } = 5;
	public int PhotosPageSize { get; set; } = 60;
	public int VideosPageSize { get; set; } = 36;
	public int MusicPageSize { get; set; } = 100;
	public VideoMusicBehavior VideoMusicBehavior { get; set; } = VideoMusicBehavior.LowerMusicVolume;
	/// <summary>
	/// The photo and video category lists start with the same four names but are separate lists, so
	/// editing one leaves the other unchanged.
	/// </summary>
	public List<string> PhotoCategories { get; set; } = new() { "Family", "Travel", "Events", "Favorites" };
	/// <summary>
	/// Subcategory lists are keyed by category name ignoring case; the comparer belongs only to
	/// this initial dictionary, so a dictionary assigned later keeps its own comparer.
	/// </summary>
	public Dictionary<string, List<string>> PhotoSubCategories { get; set; } =
		new(StringComparer.OrdinalIgnoreCase);
	public List<string> VideoCategories { get; set; } = new() { "Family", "Travel", "Events", "Favorites" };
	public Dictionary<string, List<string>> VideoSubCategories { get; set; } =
		new(StringComparer.OrdinalIgnoreCase);
	public bool ThumbnailCacheEnabled { get; set; } = true;
	public bool AutoScanOnStartup { get; set; } = true;
	public bool NoWallpaper { get; set; }
	public bool EnableMelmeDorLogs { get; set; }
	public bool BackupEnabled { get; set; } = true;
	public bool BackupOnClose { get; set; } = true;
	public bool BackupBeforeRescan { get; set; } = true;
	public int MaxBackups { get; set; } = 10;
	public bool EnableFileDeletion { get; set; }
	public bool IncludeLogsInBackups { get; set; }
	public bool ShowMissingCodecPrompt { get; set; } = true;
	/// <summary>
	/// The encoder is a plain string defaulting to "cpu"; nothing here checks its value.
	/// </summary>
	public string VideoConversionEncoder { get; set; } = "cpu";
}
