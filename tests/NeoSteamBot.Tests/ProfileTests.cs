/*
 * Tests the user profile store against a fresh temp folder for each test, which Dispose deletes
 * with all its contents. The tests cover saving, listing, loading and remembering the last
 * profile, refusing bad names, migrating an older file while keeping a backup, and rejecting
 * repeated action names.
 */
using NeoSteamBot.Core;

namespace NeoSteamBot.Tests;

public sealed class ProfileTests : IDisposable
{
    readonly AppPaths _paths = new(Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N")));
    readonly UserProfileStore _store;

    public ProfileTests() => _store = new UserProfileStore(_paths);

    public void Dispose() => Directory.Delete(_paths.Root, true);

    /// <summary>
    /// User profiles are stored as Profiles/User/&lt;name&gt;.json under the root.
    /// </summary>
    string PathFor(string name) => Path.Combine(_paths.Profiles, "User", name + ".json");

    [Fact]
    public void SaveListLoadAndRememberAProfile()
    {
        UserProfile profile = UserProfile.CreateDefaults();
        profile.Name = "Evening";
        profile.Tab = 1;
        _store.Save(profile);
        Assert.Equal(["Evening"], _store.Names());
        Assert.Equal(1, _store.Load("Evening").Tab);
        Assert.Equal("Evening", _store.Last()?.Name);
    }

    [Theory]
    [InlineData(" ")]
    [InlineData("Evening.")]
    public void SaveRejectsBadNames(string name)
    {
        UserProfile profile = UserProfile.CreateDefaults();
        profile.Name = name;
        Assert.Throws<InvalidOperationException>(() => _store.Save(profile));
    }

    [Fact]
    public void LoadMigratesAnOlderSchemaAndKeepsABackup()
    {
        // Writes the file directly, so the User folder must already exist once the store has been
        // constructed, or the write throws.
        File.WriteAllText(PathFor("Old"), """
            { "schema": 1, "name": "Old", "tab": 3, "actions": [ { "name": "Default" } ],
              "settings": { "schemaVersion": 5, "activeActionProfile": "Default", "retired": true } }
            """);
        UserProfile profile = _store.Load("Old");
        // Tab 3 is out of range and becomes 0, and the settings schema rises from 5 to 7.
        Assert.Equal((0, 7), (profile.Tab, profile.Settings.SchemaVersion));
        // The unknown "retired" field must be gone after migration.
        Assert.Null(profile.Settings.ExtensionData);
        // The backup is named after the settings schema 5, not the file's own schema 1.
        Assert.True(File.Exists(PathFor("Old") + ".schema5.bak"));
    }

    [Fact]
    public void LoadRejectsActionNamesThatRepeatIgnoringCase()
    {
        File.WriteAllText(PathFor("Twice"), """
            { "schema": 2, "name": "Twice", "actions": [ { "name": "Farm" }, { "name": "FARM" } ],
              "settings": {} }
            """);
        // Farm and FARM collide because action names are compared ignoring case.
        Assert.Throws<InvalidOperationException>(() => _store.Load("Twice"));
    }
}
