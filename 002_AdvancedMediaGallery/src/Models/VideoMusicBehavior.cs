/*
 * Names three choices for music during video: pause, lower, keep.
 */
namespace AdvancedMediaGallery.Models;

public enum VideoMusicBehavior
{
	PauseMusic,
	LowerMusicVolume,
	KeepMusicPlaying
}
