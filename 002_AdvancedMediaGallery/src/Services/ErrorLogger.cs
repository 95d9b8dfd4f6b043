/*
 * Builds entries with a local timestamp, the message and any exception text, passes them through
 * Sanitize and appends them to a log file beside the executable. IsEnabled starts false, so Log
 * does nothing until a caller switches it on. Write catches every failure, so neither Log nor
 * LogCritical throws.
 */
using System.IO;
using System.Text.RegularExpressions;

namespace AdvancedMediaGallery.Services;

/// <summary>
/// Appends to MelmeDor.log beside the program; Log writes only when IsEnabled, LogCritical always
/// writes.
/// </summary>
public sealed class ErrorLogger
{
    private readonly string _logPath;
    public bool IsEnabled { get; set; }

    public ErrorLogger()
    {
        _logPath = Path.Combine(AppContext.BaseDirectory, "MelmeDor.log");
    }

    public void Log(string message, Exception? ex = null)
    {
        if (!IsEnabled)
        {
            return;
        }

        Write(message, ex);
    }

    public void LogCritical(string message, Exception? ex = null)
    {
        Write(message, ex);
    }

    private void Write(string message, Exception? ex = null)
    {
        try
        {
            var entry = $"[{DateTime.Now:yyyy-MM-dd HH:mm:ss}] {Sanitize(message)}";
            if (ex != null)
            {
                entry += Environment.NewLine + Sanitize(ex.ToString());
            }

            // Opens, appends to and closes the file on each call, so every entry is on disk once
            // the call returns.
            File.AppendAllText(_logPath, entry + Environment.NewLine);
        }
        catch
        {
            // Ignore logging failures to avoid breaking the player.
        }
    }

    private static string Sanitize(string? text)
    {
        // Null becomes an empty string, and blank text is returned unchanged without running
        // either regex.
        if (string.IsNullOrWhiteSpace(text))
        {
            return text ?? string.Empty;
        }

        var sanitized = Regex.Replace(text, @" in [A-Za-z]:\\.*?\\([^\\:\r\n]+\.cs):line ", " in $1:line ");
        // Any remaining drive path of the form Users\<name>\Documents followed by that named
        // folder is replaced by a placeholder. The match runs up to whitespace, a line break or a
        // closing parenthesis.
        return Regex.Replace(sanitized, @"[A-Za-z]:\\Users\\[^\\\r\n]+\\Documents\\Codex\\[^\r\n\s\)]*", "[dev path hidden]");
    }
}
