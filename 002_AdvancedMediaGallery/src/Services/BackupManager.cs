/*
 * Copies the application's data files, including the encrypted activation state, into timestamped
 * folders under a backup directory beside the executable, and can restore or delete those folders.
 * CreateBackup makes the folder, copies whichever files exist and then prunes the oldest folders.
 * RestoreBackup first takes a safety backup and only then copies files back over the live ones.
 * _restoringBackupPath is set only around that safety backup, so pruning spares the folder being
 * restored.
 */
using System.IO;
using AdvancedMediaGallery.Models;

namespace AdvancedMediaGallery.Services;

public sealed class BackupManager
{
    /// <summary>
    /// Only these files are backed up and restored; the log file is copied into backups on request
    /// but never restored.
    /// </summary>
    private static readonly string[] DataFiles =
    {
        "config.json",
        "library-cache.json",
        "photo-metadata.json",
        "photo-location-cache.json",
        "video-metadata.json",
        "playlists.json",
        ".mnstate"
    };

    private readonly ErrorLogger _logger;
    private readonly string _basePath = AppContext.BaseDirectory;
    private readonly string _backupPath;
    private string? _restoringBackupPath;

    public BackupManager(ErrorLogger logger)
    {
        _logger = logger;
        _backupPath = Path.Combine(AppContext.BaseDirectory, "backup");
    }

    public string BackupPath => _backupPath;

    public List<BackupInfo> ListBackups()
    {
        try
        {
            if (!Directory.Exists(_backupPath))
            {
                return new List<BackupInfo>();
            }

            // Sorted newest first by folder creation time; ApplyRetention relies on this order to
            // decide what to delete.
            return Directory.GetDirectories(_backupPath)
                .Select(BuildInfo)
                .OrderByDescending(info => info.Created)
                .ToList();
        }
        catch (Exception ex)
        {
            _logger.Log("Failed to list backups.", ex);
            return new List<BackupInfo>();
        }
    }

    public BackupInfo? CreateBackup(AppConfig config, string prefix = "backup")
    {
        try
        {
            Directory.CreateDirectory(_backupPath);
            // Local time to the second, so names sort in creation order.
            var name = $"{prefix}_{DateTime.Now:yyyy-MM-dd_HHmmss}";
            var folder = Path.Combine(_backupPath, name);
            // A second backup within the same second gets a folder of its own: name_2, name_3...
            for (var n = 2; Directory.Exists(folder); n++) folder = Path.Combine(_backupPath, $"{name}_{n}");
            Directory.CreateDirectory(folder);

            foreach (var file in DataFiles)
            {
                CopyIfExists(Path.Combine(_basePath, file), Path.Combine(folder, file));
            }

            if (config.IncludeLogsInBackups)
            {
                CopyIfExists(Path.Combine(_basePath, "MelmeDor.log"), Path.Combine(folder, "MelmeDor.log"));
            }

            // Math.Max keeps at least one backup even when MaxBackups is 0 or negative; pruning
            // runs after the new folder exists, so that folder counts toward the limit.
            ApplyRetention(Math.Max(1, config.MaxBackups));
            return BuildInfo(folder);
        }
        catch (Exception ex)
        {
            _logger.Log("Failed to create backup.", ex);
            return null;
        }
    }

    /// <summary>
    /// Returns false without touching the live files if the safety backup fails. Files missing from
    /// the chosen backup are skipped, so the live copy of such a file stays as it is.
    /// </summary>
    public bool RestoreBackup(BackupInfo backup, AppConfig config)
    {
        try
        {
            // Backup current data before restore, including license state. Without that safety
            // copy nothing is overwritten.
            _restoringBackupPath = backup.Path;
            var safetyBackup = CreateBackup(config, "before-restore");
            _restoringBackupPath = null;
            if (safetyBackup == null) return false;

            foreach (var file in DataFiles)
            {
                CopyIfExists(Path.Combine(backup.Path, file), Path.Combine(_basePath, file), overwrite: true);
            }

            return true;
        }
        catch (Exception ex)
        {
            _logger.Log("Failed to restore backup: " + backup.Path, ex);
            return false;
        }
    }

    public bool DeleteBackup(BackupInfo backup)
    {
        try
        {
            // A folder that is already gone counts as deleted.
            if (Directory.Exists(backup.Path))
            {
                Directory.Delete(backup.Path, true);
            }
            return true;
        }
        catch (Exception ex)
        {
            _logger.Log("Failed to delete backup: " + backup.Path, ex);
            return false;
        }
    }

    private void ApplyRetention(int maxBackups)
    {
        var backups = ListBackups();
        foreach (var old in backups.Skip(maxBackups))
        {
            // Example: MaxBackups is 3, there are three backups, and the oldest is being restored.
            // The safety backup makes four, so the oldest would be pruned, but it is skipped here
            // and stays in place to copy from.
            if (string.Equals(old.Path, _restoringBackupPath, StringComparison.OrdinalIgnoreCase))
            {
                continue;
            }
            DeleteBackup(old);
        }
    }

    /// <summary>
    /// FileCount counts only the files directly inside the folder.
    /// </summary>
    private static BackupInfo BuildInfo(string folder)
    {
        var info = new DirectoryInfo(folder);
        return new BackupInfo
        {
            Name = info.Name,
            Path = folder,
            Created = info.CreationTime,
            FileCount = Directory.Exists(folder) ? Directory.GetFiles(folder).Length : 0
        };
    }

    private static void CopyIfExists(string source, string destination, bool overwrite = false)
    {
        if (!File.Exists(source))
        {
            return;
        }
        // ActivationService marks .mnstate Hidden, and Windows refuses to copy over a hidden
        // file, so the attribute is cleared first as ActivationService does before its own write.
        if (overwrite && File.Exists(destination))
        {
            File.SetAttributes(destination, File.GetAttributes(destination) & ~FileAttributes.ReadOnly & ~FileAttributes.Hidden);
        }
        // Without overwrite, Copy throws if the destination exists; backups always write into a
        // fresh folder, so this does not arise there.
        File.Copy(source, destination, overwrite);
    }
}

public sealed class BackupInfo
{
    public string Name { get; set; } = "";
    public string Path { get; set; } = "";
    public DateTime Created { get; set; }
    public int FileCount { get; set; }
    /// <summary>
    /// The / in the format is replaced by the current culture's date separator, and hh with tt
    /// gives 12-hour time.
    /// </summary>
    public string Summary => $"{Created:MM/dd/yyyy hh:mm tt} - {FileCount} files";
}
