/*
 * Loads and saves the application's AppConfig as indented JSON in config.json beside the
 * executable. Load never throws: a missing file, a JSON null or any read or parse error gives a
 * fresh default AppConfig, and errors are logged. Save logs its failures and then rethrows them.
 */
using System.IO;
using System.Text.Json;
using AdvancedMediaGallery.Models;

namespace AdvancedMediaGallery.Services;

public sealed class ConfigManager
{
    private readonly ErrorLogger _logger;
    public string ConfigPath { get; } = Path.Combine(AppContext.BaseDirectory, "config.json");

    public ConfigManager(ErrorLogger logger)
    {
        _logger = logger;
    }

    public bool Exists => File.Exists(ConfigPath);

    public AppConfig Load()
    {
        try
        {
            if (!File.Exists(ConfigPath))
            {
                return new AppConfig();
            }

            var json = File.ReadAllText(ConfigPath);
            // A file holding the JSON literal null deserializes to null, so the fallback gives
            // defaults instead of returning null.
            return JsonSerializer.Deserialize<AppConfig>(json) ?? new AppConfig();
        }
        catch (Exception ex)
        {
            _logger.Log("Failed to load config. Using defaults.", ex);
            return new AppConfig();
        }
    }

    public void Save(AppConfig config)
    {
        try
        {
            var json = JsonSerializer.Serialize(config, new JsonSerializerOptions
            {
                WriteIndented = true
            });
            File.WriteAllText(ConfigPath, json);
        }
        catch (Exception ex)
        {
            _logger.Log("Failed to save config.", ex);
            // Rethrowing after logging lets the caller see that the settings were not written,
            // unlike Load, which hides its errors behind defaults.
            throw;
        }
    }
}
