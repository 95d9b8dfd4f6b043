/*
 * Holds user-entered photo details: optional date, caption, category, subcategory, manual
 * location.
 */
namespace AdvancedMediaGallery.Models;

public sealed class PhotoUserMetadata
{
	public DateTime? UserDate { get; set; }
	public string Caption { get; set; } = "";
	public string Category { get; set; } = "";
	public string SubCategory { get; set; } = "";
	public string ManualLocation { get; set; } = "";
}
