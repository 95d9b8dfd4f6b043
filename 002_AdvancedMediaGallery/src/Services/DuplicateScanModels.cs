/*
 * Data passed between DuplicateFileScanner and its callers: the scope flags for a scan, one file
 * seen by the scan, and a group of identical files with their byte totals computed once.
 */
namespace AdvancedMediaGallery.Services;

public sealed record DuplicateScanScope(bool IncludePhotos, bool IncludeVideos, bool IncludeMusic);

public sealed class DuplicateFileCandidate
{
    public DuplicateFileCandidate(string path, long length, DateTime modified)
    {
        Path = path;
        Length = length;
        Modified = modified;
    }

    public string Path { get; }
    public long Length { get; }
    public DateTime Modified { get; }
}

public sealed class DuplicateFileGroup
{
    public DuplicateFileGroup(List<DuplicateFileCandidate> files)
    {
        Files = files;
        // Uses the first file's name. An empty list falls back to "Duplicate files", which
        // GetFileName returns unchanged because it contains no separator.
        DisplayName = System.IO.Path.GetFileName(files.FirstOrDefault()?.Path ?? "Duplicate files");
        TotalBytes = files.Sum(file => file.Length);
        // Counts every copy except the first. For three 4 MB copies, TotalBytes is 12 MB and
        // WastedBytes is 8 MB. Both values are fixed at construction, so later changes to the
        // Files list do not update them.
        WastedBytes = files.Count > 0 ? files.Skip(1).Sum(file => file.Length) : 0;
    }

    public string DisplayName { get; }
    public List<DuplicateFileCandidate> Files { get; }
    public long TotalBytes { get; }
    public long WastedBytes { get; }
}
