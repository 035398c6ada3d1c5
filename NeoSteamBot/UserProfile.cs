/*
 * Keeps named user profiles as JSON files in a User folder under the profiles path, and records
 * the last one used in a separate file. Load deserializes and checks a profile, then parses the
 * raw file again to read the settings schema version. If that version is older, Load backs the
 * file up and migrates the settings. Save validates the actions and backs up an older file before
 * replacing it. It writes through a temporary file and then remembers the name.
 */
using NeoSteamBot.Core;
using System.Text.Json;
using System.Text.Json.Nodes;

namespace NeoSteamBot;

sealed class UserProfile
{
    /// <summary>
    /// Load accepts 1 or 2 and always sets 2, and Save also writes 2.
    /// </summary>
    public int Schema { get; set; } = 2;
    public string Name { get; set; } = "Default";
    public BotSettings Settings { get; set; } = new();
    public List<ActionProfile> Actions { get; set; } = new();
    public string SequenceProfile { get; set; } = "";
    public string RecordProfile { get; set; } = "";
    public int MiniX { get; set; } = 40;
    public int MiniY { get; set; } = 40;
    public int Tab { get; set; }
    public bool Mini { get; set; }

    public static UserProfile CreateDefaults() => new()
    {
        Actions = [ActionProfile.CreateBuiltIn()],
        SequenceProfile = new BotSettings().ActiveActionProfile,
        RecordProfile = new BotSettings().ActiveActionProfile
    };
}

sealed class UserProfileStore
{
    readonly string _root, _last;
    public UserProfileStore(AppPaths paths)
    {
        _root = Path.Combine(paths.Profiles, "User");
        Directory.CreateDirectory(_root);
        _last = Path.Combine(paths.Root, "last-user-profile.json");
    }
    /// <summary>
    /// Rejects blank names, names over 80 characters, "." and "..", names with leading or trailing
    /// spaces or a trailing dot, and invalid filename characters. A passing name such as "My Bot"
    /// maps to "My Bot.json" directly in the User folder.
    /// </summary>
    string PathFor(string name)
    {
        if (string.IsNullOrWhiteSpace(name) || name.Length > 80 || name is "." or ".." ||
            name.Trim() != name || name.EndsWith('.') ||
            name.IndexOfAny(Path.GetInvalidFileNameChars()) >= 0)
            throw new InvalidOperationException("Choose a simple profile name without filename symbols.");
        return Path.Combine(_root, name + ".json");
    }
    /// <summary>
    /// The value goes to a uniquely named sibling file first and is then moved over the target. If
    /// serializing or writing fails, the existing file is left as it was.
    /// </summary>
    static void Write(string path, object value)
    {
        string tmp = path + "." + Guid.NewGuid().ToString("N") + ".tmp";
        File.WriteAllText(tmp, JsonSerializer.Serialize(value, JsonDefaults.Options));
        File.Move(tmp, path, true);
    }
    /// <summary>
    /// Lists names from file names only and sorts them ignoring case. Files are not checked, so a
    /// listed name can still fail to Load.
    /// </summary>
    public string[] Names() => Directory.EnumerateFiles(_root, "*.json")
        .Select(Path.GetFileNameWithoutExtension).OfType<string>().OrderBy(x => x,
            StringComparer.OrdinalIgnoreCase).ToArray();
    /// <summary>
    /// Matches "Settings" ignoring case and returns its raw JSON. Without that property it returns
    /// an empty object.
    /// </summary>
    static string SettingsJson(JsonElement root)
    {
        foreach (JsonProperty property in root.EnumerateObject())
            if (property.Name.Equals("Settings",
                StringComparison.OrdinalIgnoreCase))
                return property.Value.GetRawText();
        return "{}";
    }
    public UserProfile Load(string name)
    {
        UserProfile profile = JsonSerializer.Deserialize<UserProfile>(
            File.ReadAllText(PathFor(name)), JsonDefaults.Options)
            ?? throw new InvalidOperationException("Profile is empty.");
        // The stored name must equal the requested name exactly, including case. There can be at
        // most 1000 actions, and their names must be unique when case is ignored.
        if ((profile.Schema is not 1 and not 2) || profile.Name != name ||
            profile.Settings is null || profile.Actions is null ||
            profile.Actions.Count > 1000 ||
            profile.Actions.Select(x => x.Name).Distinct(StringComparer.OrdinalIgnoreCase).Count() !=
            profile.Actions.Count)
            throw new InvalidOperationException("Profile contents are invalid.");
        foreach (ActionProfile action in profile.Actions) ProfileStore.Validate(action);
        using JsonDocument documentRoot = JsonDocument.Parse(
            File.ReadAllText(PathFor(name)));
        // The version comes from the raw settings JSON in the file, not from the deserialized
        // object.
        int schema = SettingsStore.ReadSchemaVersion(SettingsJson(documentRoot.RootElement));
        if (schema < BotSettings.CurrentSchemaVersion)
            SettingsStore.PreserveMigrationBackup(PathFor(name), schema);
        SettingsStore.MigrateLegacySettings(profile.Settings, schema);
        // A schema 1 profile with a tab index of 3 or higher is reset to the first tab.
        if (profile.Schema == 1 && profile.Tab >= 3) profile.Tab = 0;
        profile.Schema = 2;
        // Clearing ExtensionData means a later Save never writes back whatever loading put there.
        profile.Settings.ExtensionData = null;
        return profile;
    }
    public void Remember(string name)
    {
        // Called only to validate the name, so a bad name throws before anything is written.
        PathFor(name);
        Write(_last, new Dictionary<string, string> { ["name"] = name });
    }
    /// <summary>
    /// Any failure, such as a missing file, bad JSON or a profile that fails Load, returns null.
    /// </summary>
    public UserProfile? Last()
    {
        try
        {
            var data = JsonSerializer.Deserialize<Dictionary<string, string>>(
                File.ReadAllText(_last));
            return data is not null && data.TryGetValue("name", out string? name)
                ? Load(name) : null;
        }
        catch { return null; }
    }
    public void Save(UserProfile profile)
    {
        foreach (ActionProfile action in profile.Actions) ProfileStore.Validate(action);
        profile.Settings.ExtensionData = null;
        string path = PathFor(profile.Name);
        // An existing file with an older settings schema is backed up before it is overwritten.
        if (File.Exists(path))
        {
            using JsonDocument documentRoot = JsonDocument.Parse(File.ReadAllText(path));
            int schema = SettingsStore.ReadSchemaVersion(
                SettingsJson(documentRoot.RootElement));
            if (schema < BotSettings.CurrentSchemaVersion)
                SettingsStore.PreserveMigrationBackup(path, schema);
        }
        profile.Schema = 2;
        Write(path, profile);
        // Runs after the write succeeds, so the last-profile record always names a saved file.
        Remember(profile.Name);
    }
}
