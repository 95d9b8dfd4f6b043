/*
 * Finds groups of byte-identical media files across the configured folders on a background task.
 * Files are listed lazily from roots built from the config and kept only if their extension is in
 * a category the scope enables. Duplicate paths are removed and the files are grouped by size.
 * Only files whose size is shared by at least one other file are hashed with SHA-256, and files
 * with equal hashes form a group. Unreadable files and folders are logged and skipped, while
 * cancellation stops the whole scan with an OperationCanceledException.
 */
using System.IO;
using System.Security.Cryptography;
using AdvancedMediaGallery.Models;

namespace AdvancedMediaGallery.Services;

public sealed class DuplicateFileScanner
{
    /// <summary>
    /// The sets compare case-insensitively, so ".JPG" matches ".jpg". Entries carry the leading dot
    /// because Path.GetExtension returns it.
    /// </summary>
    private static readonly HashSet<string> PhotoExtensions = new(StringComparer.OrdinalIgnoreCase) { ".jpg", ".jpeg", ".png", ".bmp", ".gif", ".webp" };
    private static readonly HashSet<string> VideoExtensions = new(StringComparer.OrdinalIgnoreCase) { ".mp4", ".mkv", ".avi", ".mov", ".wmv", ".webm" };
    private static readonly HashSet<string> MusicExtensions = new(StringComparer.OrdinalIgnoreCase) { ".mp3", ".wav", ".flac", ".aac", ".m4a", ".ogg" };

    private readonly ErrorLogger _logger;

    public DuplicateFileScanner(ErrorLogger logger)
    {
        _logger = logger;
    }

    public Task<List<DuplicateFileGroup>> FindDuplicatesAsync(AppConfig config, DuplicateScanScope scope, IProgress<string>? progress, CancellationToken token)
    {
        return Task.Run(() =>
        {
            // ToList drives the lazy EnumerateMediaFiles iterator, so folder listing and its
            // progress reports run here inside Task.Run. Distinct drops a file reached through two
            // roots, for example a PhotoDirectory nested inside CombinedMediaDirectory, as long as
            // both path strings match ignoring case.
            var files = EnumerateMediaFiles(config, scope, progress, token).Distinct(StringComparer.OrdinalIgnoreCase).ToList();
            // A file with a size no other file has cannot have a copy, so it is never hashed. For
            // example, with ten files where five sizes are unique, two files are 2 MB and three
            // are 4 MB, only those five files get read. Candidates that came back null are dropped
            // first.
            var sizeGroups = files
                .Select(path => TryCreateCandidate(path))
                .Where(candidate => candidate != null)
                .Cast<DuplicateFileCandidate>()
                .GroupBy(candidate => candidate.Length)
                .Where(group => group.Count() > 1)
                .ToList();
            var duplicateGroups = new List<DuplicateFileGroup>();
            var hashesChecked = 0;
            // Counts every file in the shared-size groups and serves as the denominator of the
            // per-file progress message.
            var possibleDuplicateCount = sizeGroups.Sum(group => group.Count());
            progress?.Report($"Scanned {files.Count:n0} media files. Checking {possibleDuplicateCount:n0} possible duplicate candidates...");

            foreach (var sizeGroup in sizeGroups)
            {
                token.ThrowIfCancellationRequested();
                // A fresh dictionary for each size group is enough, because files with equal
                // hashes already share a size. ToHexString produces uppercase text, so the
                // case-insensitive comparer does not merge distinct hashes.
                var hashGroups = new Dictionary<string, List<DuplicateFileCandidate>>(StringComparer.OrdinalIgnoreCase);
                foreach (var candidate in sizeGroup)
                {
                    token.ThrowIfCancellationRequested();
                    hashesChecked++;
                    progress?.Report($"Scanned {files.Count:n0} media files. Checking possible duplicate {hashesChecked:n0} of {possibleDuplicateCount:n0}: {Path.GetFileName(candidate.Path)}");
                    // A file that became unreadable after enumeration (locked, deleted) is
                    // skipped, so it does not end the whole scan.
                    string hash;
                    try
                    {
                        hash = ComputeHash(candidate.Path);
                    }
                    catch (Exception ex)
                    {
                        _logger.Log($"Duplicate scan skipped file: {candidate.Path}", ex);
                        continue;
                    }

                    if (!hashGroups.TryGetValue(hash, out var group))
                    {
                        group = [];
                        hashGroups[hash] = group;
                    }

                    group.Add(candidate);
                }

                // A hash held by a single file is not a duplicate and is dropped. Files are sorted
                // by path so that the first one, which WastedBytes treats as the copy to keep, is
                // the alphabetically first path.
                duplicateGroups.AddRange(hashGroups.Values.Where(group => group.Count > 1).Select(group => new DuplicateFileGroup(group.OrderBy(item => item.Path, StringComparer.OrdinalIgnoreCase).ToList())));
            }

            // Groups that free the most space come first, and ties are ordered by file name.
            return duplicateGroups
                .OrderByDescending(group => group.WastedBytes)
                .ThenBy(group => group.DisplayName, StringComparer.OrdinalIgnoreCase)
                .ToList();
        }, token);
    }

    /// <summary>
    /// Roots that do not exist are skipped silently. Cancellation is checked before each root and
    /// each file.
    /// </summary>
    private IEnumerable<string> EnumerateMediaFiles(AppConfig config, DuplicateScanScope scope, IProgress<string>? progress, CancellationToken token)
    {
        foreach (var root in BuildRoots(config))
        {
            token.ThrowIfCancellationRequested();
            if (!Directory.Exists(root))
            {
                continue;
            }

            progress?.Report($"Scanning {root}");
            IEnumerable<string> paths;
            // The enumeration is lazy; subfolders that cannot be opened are skipped instead of
            // failing the loop below. Hidden and system files are still listed.
            try
            {
                paths = Directory.EnumerateFiles(root, "*.*", new EnumerationOptions { RecurseSubdirectories = true, IgnoreInaccessible = true, AttributesToSkip = 0 });
            }
            catch (Exception ex)
            {
                _logger.Log($"Duplicate scan could not read folder: {root}", ex);
                continue;
            }

            foreach (var file in paths)
            {
                token.ThrowIfCancellationRequested();
                if (MatchesScope(file, scope))
                {
                    yield return file;
                }
            }
        }
    }

    private static IEnumerable<string> BuildRoots(AppConfig config)
    {
        // Combines the four main folders with both additional lists, treating a null list as
        // empty. Blank entries are removed, the rest are trimmed, and repeats are removed ignoring
        // case, so the same folder is not listed twice.
        return new[] { config.CombinedMediaDirectory, config.PhotoDirectory, config.VideoDirectory, config.MusicDirectory }
            .Concat(config.AdditionalPhotoDirectories ?? [])
            .Concat(config.AdditionalVideoDirectories ?? [])
            .Where(path => !string.IsNullOrWhiteSpace(path))
            .Select(path => path.Trim())
            .Distinct(StringComparer.OrdinalIgnoreCase);
    }

    /// <summary>
    /// A file passes if its extension belongs to any enabled category. A file with no extension has
    /// an empty extension and never matches, and with all three flags false nothing matches.
    /// </summary>
    private static bool MatchesScope(string path, DuplicateScanScope scope)
    {
        var extension = Path.GetExtension(path);
        return (scope.IncludePhotos && PhotoExtensions.Contains(extension))
            || (scope.IncludeVideos && VideoExtensions.Contains(extension))
            || (scope.IncludeMusic && MusicExtensions.Contains(extension));
    }

    /// <summary>
    /// Returns null for a file that has vanished or is empty. Empty files are left out, so they
    /// never form a group. FullName gives an absolute path, and errors are logged and turn into
    /// null.
    /// </summary>
    private DuplicateFileCandidate? TryCreateCandidate(string path)
    {
        try
        {
            var info = new FileInfo(path);
            return info.Exists && info.Length > 0 ? new DuplicateFileCandidate(info.FullName, info.Length, info.LastWriteTime) : null;
        }
        catch (Exception ex)
        {
            _logger.Log($"Duplicate scan skipped file: {path}", ex);
            return null;
        }
    }

    /// <summary>
    /// Streams the whole file through SHA-256 and returns 64 uppercase hex characters. Open or read
    /// errors propagate to the catch in FindDuplicatesAsync.
    /// </summary>
    private static string ComputeHash(string path)
    {
        using var sha256 = SHA256.Create();
        using var stream = File.OpenRead(path);
        return Convert.ToHexString(sha256.ComputeHash(stream));
    }
}
