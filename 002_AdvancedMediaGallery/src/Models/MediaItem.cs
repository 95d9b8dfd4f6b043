/*
 * Describes one scanned media file with its file facts, tag fields and user metadata, and derives
 * display strings and a lowercase search key from them.
 */
using System.IO;

namespace AdvancedMediaGallery.Models;

public sealed class MediaItem
{
	public string FilePath { get; set; } = "";
	public string FileName { get; set; } = "";
	public string Extension { get; set; } = "";
	public string Folder { get; set; } = "";
	public MediaType MediaType { get; set; }
	public long FileSize { get; set; }
	public DateTime DateModified { get; set; }
	public TimeSpan? Duration { get; set; }

	public string Title { get; set; } = "";
	public string Artist { get; set; } = "";
	public string Album { get; set; } = "";
	public uint TrackNumber { get; set; }
	public int? Width { get; set; }
	public int? Height { get; set; }
	public DateTime? DateTaken { get; set; }
	public DateTime? UserDate { get; set; }
	/// <summary>
	/// The user's date wins, then the date taken, then the file's modified time; with no user date
	/// but a taken date, the taken date is shown.
	/// </summary>
	public DateTime DisplayDate => UserDate ?? DateTaken ?? DateModified;
	public string Caption { get; set; } = "";
	public string Time { get; set; } = "";
	public string Category { get; set; } = "";
	public string SubCategory { get; set; } = "";
	public string ManualLocation { get; set; } = "";
	/// <summary>
	/// A blank or whitespace title falls back to the file name without its extension.
	/// </summary>
	public string DisplayTitle => string.IsNullOrWhiteSpace(Title) ? Path.GetFileNameWithoutExtension(FileName) : Title;
	public string DisplayArtist => string.IsNullOrWhiteSpace(Artist) ? "" : Artist;
	/// <summary>
	/// A null, zero or negative duration gives an empty string; 1:05:09 keeps the h:mm:ss form,
	/// while 4:07 drops the hour and uses m:ss.
	/// </summary>
	public string DisplayDuration => Duration is { TotalSeconds: > 0 } value
		? value.Hours > 0 ? value.ToString(@"h\:mm\:ss") : value.ToString(@"m\:ss")
		: "";
	/// <summary>
	/// All text fields and the track number are joined and lowercased invariantly, so search terms
	/// must be lowercased the same way to match; a zero track number adds "0".
	/// </summary>
	public string SearchText => $"{FileName} {Title} {Artist} {Album} {TrackNumber} {Caption} {Time} {Category} {SubCategory} {ManualLocation} {Folder} {Extension}".ToLowerInvariant();
}
