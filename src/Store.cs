/*
 * Keeps user settings as flat string key/value pairs in one JSON file under the roaming
 * application data folder. The file is loaded once, when the class is first used, and rewritten in
 * full on every Set. Typed properties build on Get/Set: booleans are stored as "1"/"0", and on
 * Windows the token is encrypted with DPAPI for the current user. The class also derives a hashed
 * machine identifier and manages a Windows Run registry entry for starting at login.
 */
using System;
using System.IO;
using System.Text.Json;
using System.Text.Json.Nodes;

namespace QuareVik;

/// <summary>
/// Хранилище пользовательских настроек. Всё пишем в %AppData%/QuareVik/settings.json
/// </summary>
internal static class Store
{
    public const string AppVersion = "1.0.2";
    /// <summary>
    /// The updater compares this with the server's version_code and offers an update only when the
    /// server's number is larger.
    /// </summary>
    public const int AppBuild = 10002;

    private static readonly string Dir = Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "QuareVik");
    private static readonly string SettingsFile = Path.Combine(Dir, "settings.json");

    /// <summary>
    /// All reads and writes use this in-memory object, so changes other processes make to the file
    /// are not seen until restart.
    /// </summary>
    private static JsonObject data = Load();

    public static string Hwid { get; } = ComputeHwid();

    private static JsonObject Load()
    {
        try
        {
            // A missing file, unreadable text, invalid JSON or a root that is not an object all
            // give an empty settings object.
            if (File.Exists(SettingsFile))
                return JsonNode.Parse(File.ReadAllText(SettingsFile)) as JsonObject ?? new JsonObject();
        }
        catch { }
        return new JsonObject();
    }

    private static void Save()
    {
        Directory.CreateDirectory(Dir);
        // Writes the whole object each time; exceptions here are not caught and reach the caller
        // of Set.
        File.WriteAllText(SettingsFile, data.ToJsonString(new JsonSerializerOptions { WriteIndented = true }));
    }

    /// <summary>
    /// A missing key gives null; GetValue&lt;string&gt; throws if the stored value is not a JSON
    /// string, such as a number.
    /// </summary>
    public static string? Get(string key) => data[key]?.GetValue<string>();

    public static void Set(string key, string? value)
    {
        // Passing null removes the key, so Get returns null and the callers' defaults apply.
        if (value == null) data.Remove(key); else data[key] = value;
        Save();
    }

    /// <summary>
    /// Any stored value other than "1" reads as false; only a missing key returns def.
    /// </summary>
    public static bool GetBool(string key, bool def) => Get(key) is { } v ? v == "1" : def;
    public static void SetBool(string key, bool value) => Set(key, value ? "1" : "0");

    /// <summary>Токен на Windows шифруем, чтобы не лежал открытым</summary>
    public static string? Token
    {
        get
        {
            var v = Get("token");
            if (v == null) return null;
            // Off Windows the token is stored and returned as plain text.
            if (!OperatingSystem.IsWindows()) return v;
            try
            {
                var raw = Convert.FromBase64String(v);
                // CurrentUser scope means only the same Windows account can decrypt it; non-Base64
                // text or data protected elsewhere makes the getter return null.
                var clear = System.Security.Cryptography.ProtectedData.Unprotect(raw, null, System.Security.Cryptography.DataProtectionScope.CurrentUser);
                return System.Text.Encoding.UTF8.GetString(clear);
            }
            catch { return null; }
        }
        set
        {
            if (value == null) { Set("token", null); return; }
            if (!OperatingSystem.IsWindows()) { Set("token", value); return; }
            var raw = System.Security.Cryptography.ProtectedData.Protect(
                System.Text.Encoding.UTF8.GetBytes(value), null, System.Security.Cryptography.DataProtectionScope.CurrentUser);
            Set("token", Convert.ToBase64String(raw));
        }
    }

    /// <summary>
    /// A server that was never set reads as an empty string.
    /// </summary>
    public static string SelectedServer { get => Get("server") ?? ""; set => Set("server", value); }
    public static string? LastGood { get => Get("lastgood"); set => Set("lastgood", value); }
    public static bool AutoConnect { get => GetBool("autoconnect", false); set => SetBool("autoconnect", value); }
    /// <summary>
    /// Unset values default to false for AutoConnect and true for AutoUpdate.
    /// </summary>
    public static bool AutoUpdate { get => GetBool("autoupdate", true); set => SetBool("autoupdate", value); }

    private static string ComputeHwid()
    {
        string id = "";
        if (OperatingSystem.IsWindows())
        {
            try
            {
                using var k = Microsoft.Win32.Registry.LocalMachine.OpenSubKey(@"SOFTWARE\Microsoft\Cryptography");
                id = k?.GetValue("MachineGuid")?.ToString() ?? "";
            }
            catch { }
        }
        // Used when not on Windows or when MachineGuid is missing: machine name followed by user
        // name.
        if (string.IsNullOrEmpty(id)) id = Environment.MachineName + Environment.UserName;
        // SHA-256 of the prefixed id gives 64 hex characters, which are lowercased and cut to the
        // first 32.
        return Convert.ToHexString(System.Security.Cryptography.SHA256.HashData(System.Text.Encoding.UTF8.GetBytes("lormevex:" + id))).ToLowerInvariant()[..32];
    }

    public static string DeviceModel => Environment.MachineName;
    public static string OsVersion => Environment.OSVersion.Version.ToString();

    /// <summary>Автозапуск через реестр Windows. На других ОС не делаем ничего</summary>
    public static bool LaunchAtLogin
    {
        get
        {
            if (!OperatingSystem.IsWindows()) return false;
            try
            {
                using var k = Microsoft.Win32.Registry.CurrentUser.OpenSubKey(@"Software\Microsoft\Windows\CurrentVersion\Run");
                // Counts as enabled whenever a value named QuareVik exists, whatever it contains.
                return k?.GetValue("QuareVik") != null;
            }
            catch { return false; }
        }
        set
        {
            if (!OperatingSystem.IsWindows()) return;
            try
            {
                using var k = Microsoft.Win32.Registry.CurrentUser.CreateSubKey(@"Software\Microsoft\Windows\CurrentVersion\Run");
                // The path is quoted and --minimized is added; deleting does not fail when the
                // value is absent, and registry errors are swallowed.
                if (value) k?.SetValue("QuareVik", $"\"{Environment.ProcessPath}\" --minimized");
                else k?.DeleteValue("QuareVik", false);
            }
            catch { }
        }
    }
}
