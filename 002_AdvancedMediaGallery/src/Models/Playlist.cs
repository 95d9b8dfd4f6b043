/*
 * Names a playlist and keeps its tracks as ordered file paths.
 */
namespace AdvancedMediaGallery.Models;

public sealed class Playlist
{
	public string Name { get; set; } = "New Playlist";
	public List<string> TrackPaths { get; set; } = new();
}
