namespace SyveRel.Core.Config;

/// <summary>
/// settings.json plus one JSON file per profile under <see cref="Paths.ProfilesDir"/>. Changes are
/// reported with <see cref="Touch"/> and saved shortly afterwards, so a burst of edits is one write.
/// </summary>
public sealed class ConfigStore
{
    /// <summary>
    /// Each Touch restarts this delay, so only a 600 ms pause in edits leads to a write.
    /// </summary>
    private const int SaveDelayMs = 600;

    public static ConfigStore Instance { get; } = new();

    private readonly object _gate = new();
    private readonly Timer _saveTimer;

    public AppSettings Settings { get; private set; }
    /// <summary>The active profile, the one named by <see cref="AppSettings.ActiveProfile"/>.</summary>
    public Profile Profile { get; private set; }

    /// <summary>Raised with the section name on every <see cref="Touch"/>.</summary>
    public event Action<string>? Changed;

    private ConfigStore()
    {
        // A null read falls back to default settings.
        Settings = JsonStore.Read<AppSettings>(Paths.SettingsFile) ?? new AppSettings();
        Profile = LoadProfile(Settings.ActiveProfile);
        // The timer is created without a due time, so it fires only after Touch. Exceptions are
        // logged here, because an unhandled one on a timer thread would end the process.
        _saveTimer = new Timer(_ => { try { SaveNow(); } catch (Exception ex) { Log.Warn("Settings save failed: " + ex.Message); } });
        // On first run the profile file is written, so ListProfiles finds the active profile.
        if (!File.Exists(ProfilePath(Profile.Name))) SaveNow();
    }

    /// <summary>Marks a section as changed: saves shortly after and notifies listeners.</summary>
    public void Touch(string section)
    {
        Profile.Modified = DateTime.UtcNow;
        // Example: edits 200 ms apart keep pushing the save back until 600 ms pass with none.
        _saveTimer.Change(SaveDelayMs, Timeout.Infinite);
        // Listeners run on the caller's thread, before the save happens.
        Changed?.Invoke(section);
    }

    public void SaveNow()
    {
        lock (_gate)
        {
            // Cancels a pending timed save so the same state is not written twice.
            _saveTimer.Change(Timeout.Infinite, Timeout.Infinite);
            JsonStore.WriteAtomic(Paths.SettingsFile, Settings);
            JsonStore.WriteAtomic(ProfilePath(Profile.Name), Profile);
        }
    }

    /// <summary>Makes <paramref name="profile"/> the active profile in place of the current one and saves it.</summary>
    public void ReplaceProfile(Profile profile)
    {
        Profile = profile;
        Settings.ActiveProfile = profile.Name;
        SaveNow();
    }

    /// <summary>Writes a profile file (a new profile, or a replacement for an inactive one).</summary>
    public void CreateProfile(Profile profile)
    {
        // Case is ignored when matching the active profile's name. A matching name goes through
        // ReplaceProfile, so the in-memory profile and its file stay in step.
        if (profile.Name.Equals(Profile.Name, StringComparison.OrdinalIgnoreCase)) { ReplaceProfile(profile); return; }
        JsonStore.WriteAtomic(ProfilePath(profile.Name), profile);
    }

    /// <summary>False when the new name is empty or taken, or the profile does not exist.</summary>
    public bool RenameProfile(string oldName, string newName)
    {
        newName = SafeName(newName);
        // The name is made safe before the check, e.g. "a/b" becomes "a_b". The taken check
        // ignores case.
        if (newName.Length == 0 || ListProfiles().Contains(newName, StringComparer.OrdinalIgnoreCase)) return false;
        bool active = oldName.Equals(Profile.Name, StringComparison.OrdinalIgnoreCase);
        var profile = active ? Profile : LoadProfile(oldName);
        // An inactive profile must exist on disk, since LoadProfile would otherwise return a fresh
        // default.
        if (!active && !File.Exists(ProfilePath(oldName))) return false;
        profile.Name = newName;
        lock (_gate)
        {
            // The new file is written before the old one is deleted, so a failure in between
            // leaves both files rather than neither.
            JsonStore.WriteAtomic(ProfilePath(newName), profile);
            File.Delete(ProfilePath(oldName));
            if (active) { Settings.ActiveProfile = newName; JsonStore.WriteAtomic(Paths.SettingsFile, Settings); }
        }
        return true;
    }

    /// <summary>Deletes an inactive profile; the active one is never deleted.</summary>
    public void DeleteProfile(string name)
    {
        if (name.Equals(Profile.Name, StringComparison.OrdinalIgnoreCase)) return;
        File.Delete(ProfilePath(name));
    }

    /// <summary>Saves the current profile, then loads and activates <paramref name="name"/>.</summary>
    public void SwitchProfile(string name)
    {
        // Pending edits are saved to the old profile's file before Profile is replaced.
        SaveNow();
        Profile = LoadProfile(name);
        Settings.ActiveProfile = Profile.Name;
        // Writes the new ActiveProfile, and creates the profile file when LoadProfile returned a
        // fresh default.
        SaveNow();
    }

    public static List<string> ListProfiles()
        => Directory.GetFiles(Paths.ProfilesDir, "*.json")
            .Select(Path.GetFileNameWithoutExtension)
            .OrderBy(n => n, StringComparer.OrdinalIgnoreCase)
            .ToList()!;

    /// <summary>The saved profile of that name, or a fresh default profile when there is none.</summary>
    public static Profile LoadProfile(string name)
    {
        // Normalise fills sections missing from the file. Name is then taken from the requested
        // name, not from the file's contents.
        var p = JsonStore.Read<Profile>(ProfilePath(name)) ?? Defaults.CreateProfile(name);
        Defaults.Normalise(p);
        p.Name = SafeName(name);
        return p;
    }

    public static string ProfilePath(string name) => Path.Combine(Paths.ProfilesDir, SafeName(name) + ".json");

    /// <summary>The name with characters that cannot stand in a file name replaced by '_'.</summary>
    public static string SafeName(string name)
    {
        // GetInvalidFileNameChars differs by platform, so the Windows-invalid characters are added
        // explicitly.
        var invalid = Path.GetInvalidFileNameChars().Concat(['\\', '/', ':', '*', '?', '"', '<', '>', '|']).ToHashSet();
        // Example: "  my:prof. " becomes "my_prof". The result can be empty, e.g. for "...".
        return new string(name.Trim().Select(c => invalid.Contains(c) ? '_' : c).ToArray()).Trim('.', ' ');
    }
}
