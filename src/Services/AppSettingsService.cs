/*
 * Stores an AppSettings object as indented JSON in a file under the user's roaming
 * application-data folder. The constructor fixes the folder and file paths once. Load falls back
 * to default settings when the file is missing or unreadable, and Save creates the folder when
 * needed.
 */
using System;
using System.IO;
using System.Text.Json;
using WWMTool.Models;

namespace WWMTool.Services;

public sealed class AppSettingsService
{
    private static readonly JsonSerializerOptions JsonOptions = new()
    {
        WriteIndented = true
    };

    private readonly string _settingsFolder;
    private readonly string _settingsFile;

    public AppSettingsService()
    {
        var appData = Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData);
        // If the special-folder lookup returns an empty string, the roaming path is rebuilt from
        // the user profile.
        if (string.IsNullOrEmpty(appData))
        {
            appData = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), "AppData", "Roaming");
        }

        _settingsFolder = Path.Combine(appData, "ObderenGvGHelper");
        _settingsFile = Path.Combine(_settingsFolder, "settings.json");
    }

    public AppSettings Load()
    {
        try
        {
            if (!File.Exists(_settingsFile))
            {
                return new AppSettings();
            }

            var json = File.ReadAllText(_settingsFile);
            // A file holding the JSON literal null deserializes to null, so defaults are used in
            // that case too.
            return JsonSerializer.Deserialize<AppSettings>(json) ?? new AppSettings();
        }
        catch
        {
            // Any read or parse error, such as malformed JSON, gives defaults instead of throwing.
            return new AppSettings();
        }
    }

    public void Save(AppSettings settings)
    {
        // Save has no try/catch, so directory and write errors reach the caller.
        Directory.CreateDirectory(_settingsFolder);

        var json = JsonSerializer.Serialize(settings, JsonOptions);
        File.WriteAllText(_settingsFile, json);
    }
}
