/*
 * The client's local settings: each public ISettingType field is saved by name to settings.txt
 * in the local folder and read back at start. The account name is kept in account.txt; its
 * password only when the platform can protect it.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using OpenTK.Platform;
using RenlaLio.Data;
using RenlaLio.State.SettingTypes;

namespace RenlaLio.State;

/// <summary>
/// Settings are found by reflection: AllSettings yields each public static field whose value is an
/// ISettingType, keyed by the field's name. Load reads settings.txt into a name-to-text map, hands
/// each matching field its text through Deserialize, and then restores the saved account into
/// GlobalData. SaveSettings writes every such field back as name=value. The fields hold their
/// initial values until Load runs, so Load has to come before anything reads them.
/// </summary>
public static class Settings
{
    private const string SettingsFile = "settings.txt";
    private const string AccountFile = "account.txt";

    /// <summary>
    /// RENLALIO_LOCAL points the local folder (settings, saved account, maps) elsewhere for a run.
    /// </summary>
    public static readonly string LocalFolderPath = Environment.GetEnvironmentVariable("RENLALIO_LOCAL") is { Length: > 0 } local
        ? local
        : Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "RenlaLio");

    public static ValueSetting<string> AccountServerAddress = "http://127.0.0.1:8080";
    public static ValueSetting<string> GameServerAddress = "127.0.0.1";
    /// <summary>
    /// A certificate file the game server's TLS certificate must equal; empty trusts the system's store.
    /// </summary>
    public static ValueSetting<string> GameServerCertificate = "";
    public static ValueSetting<ushort> SelectedGameServerPort = (ushort)2050;

    public static ValueSetting<int> ScreenWidth = 1280;
    public static ValueSetting<int> ScreenHeight = 720;
    public static ValueSetting<float> CameraZoom = 1f;
    public static ValueSetting<float> CameraAngle = 0f;

    public static ValueSetting<float> MasterVolume = 1f;
    public static ValueSetting<float> MusicVolume = 0.6f;
    public static ValueSetting<float> SfxVolume = 0.8f;

    public static ValueSetting<int> InterfaceFont = 0;
    public static ValueSetting<float> InterfaceScale = 1f;
    public static ValueSetting<PerformancePreset> GraphicsPreset = PerformancePreset.High;
    public static ValueSetting<int> DecorativeDetail = 2;
    public static ValueSetting<bool> ReducedParticles = false;
    public static ValueSetting<bool> EyeCandyParticles = true;
    public static ValueSetting<bool> ToggleBarText = false;
    public static ValueSetting<bool> ToggleLeftToMax = false;
    public static ValueSetting<string> GettingStartedDismissals = "";

    public static InputSetting MoveUp = new("Move Up", Scancode.W);
    public static InputSetting MoveLeft = new("Move Left", Scancode.A);
    public static InputSetting MoveDown = new("Move Down", Scancode.S);
    public static InputSetting MoveRight = new("Move Right", Scancode.D);
    public static InputSetting UseAbility = new("Use Ability", Scancode.Space);
    public static InputSetting Interact = new("Interact", Scancode.E);

    /// <summary>
    /// Inputs is a property, so AllSettings does not see it; the six bindings are saved through
    /// their own fields. Each access builds a new list.
    /// </summary>
    public static IReadOnlyList<InputSetting> Inputs => [MoveUp, MoveLeft, MoveDown, MoveRight, UseAbility, Interact];

    public static float GetMasterVolume() => MasterVolume.Value;
    public static float GetMusicVolume() => MusicVolume.Value;
    public static float GetSfxVolume() => SfxVolume.Value;

    private static IEnumerable<(string Name, ISettingType Setting)> AllSettings()
    {
        // A public static field whose value is not an ISettingType, such as the string
        // LocalFolderPath, or whose value is null is passed over. The field name is the key in
        // settings.txt, so renaming a field loses its saved value.
        foreach (var field in typeof(Settings).GetFields(BindingFlags.Public | BindingFlags.Static))
            if (field.GetValue(null) is ISettingType setting)
                yield return (field.Name, setting);
    }

    public static void Load()
    {
        string path = Path.Combine(LocalFolderPath, SettingsFile);
        if (File.Exists(path))
        {
            var saved = new Dictionary<string, string>();
            foreach (string line in File.ReadAllLines(path))
            {
                int split = line.IndexOf('=');
                // The test split > 0 skips lines without '=' and lines that start with it. Only
                // the first '=' splits, so "A=b=c" gives key "A" and value "b=c". A repeated key
                // keeps its last value.
                if (split > 0) saved[line[..split]] = line[(split + 1)..];
            }

            foreach (var (name, setting) in AllSettings())
            {
                // Saved keys with no matching field are ignored, and fields missing from the file
                // keep their current values.
                if (!saved.TryGetValue(name, out string value)) continue;
                try { setting.Deserialize(value); }
                catch (Exception e) when (e is FormatException or InvalidCastException or ArgumentException or OverflowException)
                {
                    Program.WriteDebugLog("Settings", $"{name}: unreadable value '{value}', default kept");
                }
            }
        }

        // This runs even when settings.txt is absent.
        LoadLocalAccount();
    }

    public static void SaveSettings()
    {
        // The folder may not exist on the first save; CreateDirectory does nothing if it already
        // exists.
        Directory.CreateDirectory(LocalFolderPath);
        var lines = new List<string>();
        foreach (var (name, setting) in AllSettings())
            lines.Add(name + "=" + setting.Serialize());
        // The whole file is rewritten from the current fields, so keys that match no field are
        // dropped.
        File.WriteAllLines(Path.Combine(LocalFolderPath, SettingsFile), lines);
    }

    /// <summary>
    /// Saves the logged-in account, or forgets it when GlobalData holds no LoginData.
    /// </summary>
    public static void SaveLocalAccount()
    {
        // Creating the folder first keeps File.Delete from failing on a missing directory; a
        // missing file in an existing folder is not an error.
        Directory.CreateDirectory(LocalFolderPath);
        string path = Path.Combine(LocalFolderPath, AccountFile);
        var login = GlobalData.Get<LoginData>();
        if (login is null)
        {
            File.Delete(path);
            return;
        }

        // When protection is not supported, the password line is written empty and only the
        // username is kept.
        string password = "";
        try { password = LocalCredentialProtection.Protect(login.Password); }
        catch (PlatformNotSupportedException e)
        {
            Program.WriteDebugLog("Settings", e.Message + " The password is not saved.");
        }
        // The layout is the username on the first line and the protected password, or nothing, on
        // the second, which is what LoadLocalAccount reads.
        File.WriteAllLines(path, [login.Username, password]);
    }

    private static void LoadLocalAccount()
    {
        string path = Path.Combine(LocalFolderPath, AccountFile);
        if (!File.Exists(path)) return;

        string[] lines = File.ReadAllLines(path);
        // An empty file or an empty first line means no saved account, and GlobalData is left
        // untouched.
        if (lines.Length == 0 || lines[0].Length == 0) return;
        string password = "";
        if (lines.Length > 1 && lines[1].Length > 0)
        {
            try { password = LocalCredentialProtection.Unprotect(lines[1], out _); }
            catch (Exception e) when (e is PlatformNotSupportedException or FormatException or System.Security.Cryptography.CryptographicException)
            {
                // An unreadable password falls back to empty, so the username is still restored.
                Program.WriteDebugLog("Settings", "Saved password unreadable: " + e.Message);
            }
        }
        GlobalData.Add(new LoginData { Username = lines[0], Password = password });
    }
}
