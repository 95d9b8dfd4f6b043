/*
 * Holds a mutable snapshot of activation state: status flags, account and device details, and
 * nullable UTC timestamps that stay null until set.
 */
namespace AdvancedMediaGallery.Models;

public sealed class ActivationSnapshot
{
	public bool IsActivated { get; set; }

	public bool HasActivationProblem { get; set; }

	public bool IsInGracePeriod { get; set; }

	public bool IsDemoTrialExpired { get; set; }

	public string Email { get; set; } = "";

	public string Product { get; set; } = "";

	public string Status { get; set; } = "";

	/// <summary>
	/// Message starts as "Not activated." while the other strings start empty, so a new snapshot
	/// reads as unactivated.
	/// </summary>
	public string Message { get; set; } = "Not activated.";

	public int DeviceCount { get; set; }

	public int MaxDevices { get; set; }

	public DateTime? LastValidCheckUtc { get; set; }

	public DateTime? LastAttemptUtc { get; set; }

	public DateTime? NextCheckUtc { get; set; }

	public DateTime? GraceEndsUtc { get; set; }

	public DateTime? DemoStartedUtc { get; set; }

	public DateTime? DemoExpiresUtc { get; set; }

	public string DeviceId { get; set; } = "";

	public string MaskedActivationKey { get; set; } = "";
}
