/*
 * Lists the three media kinds an item can have: photo, video, music.
 */
namespace AdvancedMediaGallery.Models;

public enum MediaType
{
	Photo,
	Video,
	Music
}
