/*
 * Reads, writes, deletes, snapshots and restores single registry values under HKCU and HKLM. The
 * public methods only fix the hive and its root label, then hand off to private helpers that open
 * the base key through GetView. CaptureValue builds a JsonObject snapshot (root, path, name,
 * captured, exists, and for existing values kind and value), and RestoreValue takes that same
 * object later to put the value back or delete it. Only capture swallows failures and logs them;
 * the set, delete, read and restore helpers let registry exceptions reach the caller.
 */
using System.IO;
using System.Linq;
using System.Text.Json.Nodes;
using Microsoft.Win32;

namespace AlveRex.Services;

public sealed class RegistryService
{
    /// <summary>
    /// Used only by CaptureValue, to record a capture that threw.
    /// </summary>
    private readonly LogService _log;

    public RegistryService(LogService log)
    {
        _log = log;
    }

    /// <summary>
    /// The "HKCU" label stored in the snapshot is checked on restore, so a snapshot taken here
    /// passed to RestoreLocalMachineValue throws instead of writing into the wrong hive.
    /// </summary>
    public JsonObject CaptureCurrentUserValue(string subKeyPath, string valueName)
    {
        return CaptureValue(RegistryHive.CurrentUser, "HKCU", subKeyPath, valueName);
    }

    public JsonObject CaptureLocalMachineValue(string subKeyPath, string valueName)
    {
        return CaptureValue(RegistryHive.LocalMachine, "HKLM", subKeyPath, valueName);
    }

    public void SetCurrentUserDword(string subKeyPath, string valueName, int value)
    {
        SetDword(RegistryHive.CurrentUser, "HKCU", subKeyPath, valueName, value);
    }

    public void SetCurrentUserString(string subKeyPath, string valueName, string value)
    {
        SetString(RegistryHive.CurrentUser, "HKCU", subKeyPath, valueName, value);
    }

    public void SetLocalMachineDword(string subKeyPath, string valueName, int value)
    {
        SetDword(RegistryHive.LocalMachine, "HKLM", subKeyPath, valueName, value);
    }

    public void SetLocalMachineString(string subKeyPath, string valueName, string value)
    {
        SetString(RegistryHive.LocalMachine, "HKLM", subKeyPath, valueName, value);
    }

    /// <summary>
    /// A missing key or missing value is not an error; nothing happens.
    /// </summary>
    public void DeleteCurrentUserValue(string subKeyPath, string valueName)
    {
        DeleteValue(RegistryHive.CurrentUser, subKeyPath, valueName);
    }

    public void DeleteLocalMachineValue(string subKeyPath, string valueName)
    {
        DeleteValue(RegistryHive.LocalMachine, subKeyPath, valueName);
    }

    /// <summary>
    /// Returns null when the key or value is absent or when the value is not a DWORD.
    /// </summary>
    public int? ReadLocalMachineDword(string subKeyPath, string valueName)
    {
        return ReadDword(RegistryHive.LocalMachine, subKeyPath, valueName);
    }

    public int? ReadCurrentUserDword(string subKeyPath, string valueName)
    {
        return ReadDword(RegistryHive.CurrentUser, subKeyPath, valueName);
    }

    public string? ReadCurrentUserString(string subKeyPath, string valueName)
    {
        return ReadString(RegistryHive.CurrentUser, subKeyPath, valueName);
    }

    public void RestoreCurrentUserValue(JsonObject snapshot)
    {
        RestoreValue(snapshot, RegistryHive.CurrentUser, "HKCU");
    }

    public void RestoreLocalMachineValue(JsonObject snapshot)
    {
        RestoreValue(snapshot, RegistryHive.LocalMachine, "HKLM");
    }

    private JsonObject CaptureValue(RegistryHive hive, string rootName, string subKeyPath, string valueName)
    {
        // Starting with captured false means a snapshot whose capture threw stays unrestorable, so
        // it can never be mistaken for "value was absent" and delete the live value on restore.
        JsonObject snapshot = new()
        {
            ["root"] = rootName,
            ["path"] = subKeyPath,
            ["name"] = valueName,
            ["captured"] = false,
            ["exists"] = false
        };

        try
        {
            using RegistryKey baseKey = RegistryKey.OpenBaseKey(hive, GetView());
            using RegistryKey? key = baseKey.OpenSubKey(subKeyPath, false);

            // An absent key or value is a successful capture with exists false; restoring it later
            // deletes whatever was written in the meantime.
            if (key is null || !key.GetValueNames().Contains(valueName, StringComparer.OrdinalIgnoreCase))
            {
                snapshot["captured"] = true;
                return snapshot;
            }

            // Keeps %VAR% references of ExpandString values unexpanded, so restore writes back the
            // stored text rather than the expanded path.
            object? value = key.GetValue(valueName, null, RegistryValueOptions.DoNotExpandEnvironmentNames);
            RegistryValueKind kind = key.GetValueKind(valueName);

            snapshot["captured"] = true;
            snapshot["exists"] = true;
            snapshot["kind"] = kind.ToString();
            snapshot["value"] = SerializeRegistryValue(kind, value);
        }
        catch (Exception ex)
        {
            // The error is not rethrown; the caller gets the snapshot with captured still false.
            _log.Warning($"Не удалось сохранить параметр реестра {rootName}\\{subKeyPath}\\{valueName}", ex.Message);
        }

        return snapshot;
    }

    /// <summary>
    /// Binary and None become Base64 text, DWORD an int, QWORD a long, MultiString a JSON array,
    /// and every other kind (String, ExpandString) its ToString text; RestoreValue reverses exactly
    /// these shapes.
    /// </summary>
    private static JsonNode? SerializeRegistryValue(RegistryValueKind kind, object? value)
    {
        return kind switch
        {
            RegistryValueKind.Binary or RegistryValueKind.None => JsonValue.Create(Convert.ToBase64String((byte[]?)value ?? Array.Empty<byte>())),
            RegistryValueKind.DWord => JsonValue.Create(Convert.ToInt32(value)),
            RegistryValueKind.QWord => JsonValue.Create(Convert.ToInt64(value)),
            RegistryValueKind.MultiString => new JsonArray(((string[]?)value ?? Array.Empty<string>()).Select(item => JsonValue.Create(item)).ToArray()),
            _ => JsonValue.Create(value?.ToString())
        };
    }

    /// <summary>
    /// CreateSubKey creates any missing keys along the path; a null result is turned into an
    /// exception.
    /// </summary>
    private static void SetDword(RegistryHive hive, string rootName, string subKeyPath, string valueName, int value)
    {
        using RegistryKey baseKey = RegistryKey.OpenBaseKey(hive, GetView());
        using RegistryKey key = baseKey.CreateSubKey(subKeyPath, true)
            ?? throw new InvalidOperationException($"Не удалось открыть {rootName}\\{subKeyPath}");

        key.SetValue(valueName, value, RegistryValueKind.DWord);
    }

    private static void DeleteValue(RegistryHive hive, string subKeyPath, string valueName)
    {
        using RegistryKey baseKey = RegistryKey.OpenBaseKey(hive, GetView());
        using RegistryKey? key = baseKey.OpenSubKey(subKeyPath, true);
        if (key is null)
            return;

        key.DeleteValue(valueName, false);
    }

    private static int? ReadDword(RegistryHive hive, string subKeyPath, string valueName)
    {
        using RegistryKey baseKey = RegistryKey.OpenBaseKey(hive, GetView());
        using RegistryKey? key = baseKey.OpenSubKey(subKeyPath, false);

        if (key is null || !key.GetValueNames().Contains(valueName, StringComparer.OrdinalIgnoreCase))
            return null;

        // A value of another kind, such as a String "1", yields null instead of being converted.
        return key.GetValueKind(valueName) == RegistryValueKind.DWord
            ? Convert.ToInt32(key.GetValue(valueName))
            : null;
    }

    private static void SetString(RegistryHive hive, string rootName, string subKeyPath, string valueName, string value)
    {
        using RegistryKey baseKey = RegistryKey.OpenBaseKey(hive, GetView());
        using RegistryKey key = baseKey.CreateSubKey(subKeyPath, true)
            ?? throw new InvalidOperationException($"Не удалось открыть {rootName}\\{subKeyPath}");
        key.SetValue(valueName, value, RegistryValueKind.String);
    }

    private static string? ReadString(RegistryHive hive, string subKeyPath, string valueName)
    {
        using RegistryKey baseKey = RegistryKey.OpenBaseKey(hive, GetView());
        using RegistryKey? key = baseKey.OpenSubKey(subKeyPath, false);
        if (key is null || !key.GetValueNames().Contains(valueName, StringComparer.OrdinalIgnoreCase))
            return null;
        // Returns the raw unexpanded text for ExpandString values; any other kind yields null.
        return key.GetValueKind(valueName) is RegistryValueKind.String or RegistryValueKind.ExpandString
            ? key.GetValue(valueName, null, RegistryValueOptions.DoNotExpandEnvironmentNames)?.ToString()
            : null;
    }

    private static void RestoreValue(JsonObject snapshot, RegistryHive hive, string expectedRoot)
    {
        string? root = snapshot["root"]?.GetValue<string>();
        bool captured = snapshot["captured"]?.GetValue<bool>() ?? false;
        // Checked before the registry is opened: a failed capture or a snapshot from the other
        // hive throws InvalidDataException and nothing is written.
        if (!captured || !string.Equals(root, expectedRoot, StringComparison.OrdinalIgnoreCase))
            throw new InvalidDataException("Снимок реестра не был надёжно получен или содержит недопустимый корень.");

        string subKeyPath = snapshot["path"]?.GetValue<string>() ?? throw new InvalidDataException("В резервной копии отсутствует путь реестра.");
        string valueName = snapshot["name"]?.GetValue<string>() ?? throw new InvalidDataException("В резервной копии отсутствует имя параметра.");
        bool exists = snapshot["exists"]?.GetValue<bool>() ?? false;

        using RegistryKey baseKey = RegistryKey.OpenBaseKey(hive, GetView());
        using RegistryKey key = baseKey.CreateSubKey(subKeyPath, true)
            ?? throw new InvalidOperationException($"Не удалось открыть {expectedRoot}\\{subKeyPath}");

        // The value did not exist at capture time, so it is removed; a key created by CreateSubKey
        // above is left in place.
        if (!exists)
        {
            key.DeleteValue(valueName, false);
            return;
        }

        // A missing or unrecognized kind name is written back as a String.
        string kindName = snapshot["kind"]?.GetValue<string>() ?? RegistryValueKind.String.ToString();
        if (!Enum.TryParse(kindName, out RegistryValueKind kind))
            kind = RegistryValueKind.String;

        // Missing fields fall back to empty bytes, 0, 0L, an empty array or an empty string, so a
        // partly filled snapshot still writes a value of the recorded kind.
        object value = kind switch
        {
            RegistryValueKind.Binary or RegistryValueKind.None => Convert.FromBase64String(snapshot["value"]?.GetValue<string>() ?? ""),
            RegistryValueKind.DWord => snapshot["value"]?.GetValue<int>() ?? 0,
            RegistryValueKind.QWord => snapshot["value"]?.GetValue<long>() ?? 0L,
            RegistryValueKind.MultiString => snapshot["value"] is JsonArray jsonArray
                ? jsonArray.Select(node => node?.GetValue<string>() ?? "").ToArray()
                : Array.Empty<string>(),
            _ => snapshot["value"]?.GetValue<string>() ?? ""
        };

        key.SetValue(valueName, value, kind);
    }

    /// <summary>
    /// On a 64-bit OS the 64-bit view is used whatever the process bitness, so a 32-bit process
    /// reaches the same keys as native tools instead of the redirected 32-bit ones.
    /// </summary>
    private static RegistryView GetView()
    {
        return Environment.Is64BitOperatingSystem ? RegistryView.Registry64 : RegistryView.Registry32;
    }
}
