/*
 * Holds user-entered video details: title, caption, optional date, time text, category,
 * subcategory.
 */
namespace AdvancedMediaGallery.Models;

public sealed class VideoUserMetadata
{
	public string Title { get; set; } = "";
	public string Caption { get; set; } = "";
	public DateTime? UserDate { get; set; }
	public string Time { get; set; } = "";
	public string Category { get; set; } = "";
	public string SubCategory { get; set; } = "";
}
