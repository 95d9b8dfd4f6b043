/*
 * Holds a cast target's name, host and port, defaulting to 8009.
 */
namespace AdvancedMediaGallery.Models;

public sealed class CastDevice
{
	public string Name { get; set; } = "";
	public string Host { get; set; } = "";
	public int Port { get; set; } = 8009;
}
