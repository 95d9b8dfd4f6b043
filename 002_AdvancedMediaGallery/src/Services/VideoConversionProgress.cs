/*
 * Reports one moment of a video conversion as an immutable record, with a factory method for each
 * stage and derived percent and time-remaining values. Starting and Status carry a zero duration,
 * so Percent is 0 and Remaining is null. Finalizing and Completed use 1 of 1 seconds, so Percent
 * reads 100, but only Completed sets IsComplete.
 */
using System;

namespace AdvancedMediaGallery.Services;

public sealed record VideoConversionProgress(
	string FileName,
	double ConvertedSeconds,
	double DurationSeconds,
	TimeSpan Elapsed,
	bool IsComplete,
	string Message)
{
	/// <summary>
	/// A zero duration yields 0 instead of dividing by zero; 30 of 120 seconds gives 25, and
	/// overshoot is clamped to 100.
	/// </summary>
	public double Percent =>
		DurationSeconds <= 0
			? 0
			: Math.Clamp(ConvertedSeconds / DurationSeconds * 100, 0, 100);

	public TimeSpan? Remaining
	{
		get
		{
			// No estimate is given until more than one media second is converted, so a rate taken
			// from almost no progress is never used.
			if (DurationSeconds <= 0 || ConvertedSeconds <= 1)
			{
				return null;
			}

			var remainingMediaSeconds = DurationSeconds - ConvertedSeconds;
			// The rate is wall seconds per media second; 20 s elapsed for 40 of 100 seconds gives
			// 0.5, so the 60 remaining seconds estimate 30 s.
			var secondsPerConvertedSecond = Elapsed.TotalSeconds / ConvertedSeconds;
			return TimeSpan.FromSeconds(Math.Max(0, secondsPerConvertedSecond * remainingMediaSeconds));
		}
	}

	public static VideoConversionProgress Starting(string fileName) =>
		new(
			fileName,
			ConvertedSeconds: 0,
			DurationSeconds: 0,
			Elapsed: TimeSpan.Zero,
			IsComplete: false,
			Message: "Preparing conversion...");

	public static VideoConversionProgress Starting(string fileName, string encoderName) =>
		new(
			fileName,
			ConvertedSeconds: 0,
			DurationSeconds: 0,
			Elapsed: TimeSpan.Zero,
			IsComplete: false,
			Message: $"Starting {encoderName} conversion...");

	/// <summary>
	/// Uses "CPU" as the encoder name in the message.
	/// </summary>
	public static VideoConversionProgress Running(
		string fileName,
		double convertedSeconds,
		double durationSeconds,
		TimeSpan elapsed) =>
		Running(fileName, convertedSeconds, durationSeconds, elapsed, "CPU");

	public static VideoConversionProgress Running(
		string fileName,
		double convertedSeconds,
		double durationSeconds,
		TimeSpan elapsed,
		string encoderName) =>
		new(
			fileName,
			convertedSeconds,
			durationSeconds,
			elapsed,
			IsComplete: false,
			Message: $"Converting video with {encoderName}...");

	public static VideoConversionProgress Status(string fileName, TimeSpan elapsed, string message) =>
		new(
			fileName,
			ConvertedSeconds: 0,
			DurationSeconds: 0,
			Elapsed: elapsed,
			IsComplete: false,
			Message: message);

	public static VideoConversionProgress Finalizing(string fileName, TimeSpan elapsed) =>
		new(
			fileName,
			ConvertedSeconds: 1,
			DurationSeconds: 1,
			Elapsed: elapsed,
			IsComplete: false,
			Message: "Conversion complete. Copying video to your folder...");

	public static VideoConversionProgress Completed(string fileName, TimeSpan elapsed) =>
		new(
			fileName,
			ConvertedSeconds: 1,
			DurationSeconds: 1,
			Elapsed: elapsed,
			IsComplete: true,
			Message: "Conversion complete.");
}
