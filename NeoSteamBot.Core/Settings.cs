/*
 * Holds the persisted settings model and the helpers that read a stored schema number, back up a
 * file before migrating it and raise settings to the current schema. The shared JSON options write
 * indented output and match property names ignoring case.
 */
using System.Text.Json;
using System.Text.Json.Serialization;

namespace NeoSteamBot.Core;

public sealed class BotSettings
{
    public const int CurrentSchemaVersion = 7;

    /// <summary>
    /// New objects start at the current schema; an older number read from JSON replaces it until
    /// migration runs.
    /// </summary>
    public int SchemaVersion { get; set; } = CurrentSchemaVersion;
    public string ActiveActionProfile { get; set; } = "Default";

    // Fields this schema does not know.
    [JsonExtensionData]
    public Dictionary<string, JsonElement>? ExtensionData { get; set; }
}

public sealed class ActionProfile
{
    public string Name { get; set; } = "";

    /// <summary>
    /// The built-in profile takes its name from the default active profile, so the two match.
    /// </summary>
    public static ActionProfile CreateBuiltIn() =>
        new() { Name = new BotSettings().ActiveActionProfile };
}

public static class ProfileStore
{
    public static void Validate(ActionProfile profile)
    {
        // Length counts UTF-16 code units; a name that is empty or only whitespace fails.
        if (string.IsNullOrWhiteSpace(profile.Name) || profile.Name.Length > 80)
            throw new InvalidOperationException("An action profile needs a name of 1–80 characters.");
    }
}

public static class SettingsStore
{
    // A settings object without SchemaVersion is schema 1.
    public static int ReadSchemaVersion(string settingsJson)
    {
        using JsonDocument document = JsonDocument.Parse(settingsJson);
        // Only the top-level object is searched, and the name match ignores case, so
        // "schemaVersion" counts; GetInt32 throws if the value is not an integer.
        foreach (JsonProperty property in document.RootElement.EnumerateObject())
            if (property.Name.Equals(nameof(BotSettings.SchemaVersion),
                    StringComparison.OrdinalIgnoreCase))
                return property.Value.GetInt32();
        return 1;
    }

    // The first backup of a schema is kept.
    public static void PreserveMigrationBackup(string path, int schema)
    {
        // For example, settings.json at schema 5 is backed up to settings.json.schema5.bak.
        string backup = $"{path}.schema{schema}.bak";
        if (!File.Exists(backup)) File.Copy(path, backup);
    }

    public static void MigrateLegacySettings(BotSettings settings, int schema)
    {
        // Migration only raises the version number; a number newer than the current one is left
        // alone.
        if (schema < BotSettings.CurrentSchemaVersion)
            settings.SchemaVersion = BotSettings.CurrentSchemaVersion;
    }
}

public sealed record AppPaths(string Root)
{
    public string Profiles => Path.Combine(Root, "Profiles");
}

public static class JsonDefaults
{
    /// <summary>
    /// Case-insensitive names let camelCase files, such as the ones the tests write, bind to the
    /// PascalCase properties.
    /// </summary>
    public static JsonSerializerOptions Options { get; } =
        new() { WriteIndented = true, PropertyNameCaseInsensitive = true };
}
