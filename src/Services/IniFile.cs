/*
 * Parses an INI file into a case-insensitive map of sections to case-insensitive key/value maps,
 * and reads single values from it with "" or 0 for anything missing.
 */
namespace AlveRex.Services;

/// <summary>Минимальный разбор INI: секции и пары «ключ=значение». Комментарии и
/// пустые строки пропускаются, имена не зависят от регистра.</summary>
internal static class IniFile
{
    public static Dictionary<string, Dictionary<string, string>> Read(string path)
    {
        var result = new Dictionary<string, Dictionary<string, string>>(StringComparer.OrdinalIgnoreCase);
        // A missing file gives an empty map rather than an error.
        if (!File.Exists(path)) return result;

        var section = "";
        foreach (var raw in File.ReadLines(path))
        {
            var line = raw.Trim();
            if (line.Length == 0 || line[0] == ';' || line[0] == '#') continue;
            if (line[0] == '[' && line[^1] == ']')
            {
                section = line[1..^1];
                continue;
            }
            var eq = line.IndexOf('=');
            // Lines without '=' or with an empty key such as "=x" are skipped; keys that come
            // before any header go to section "".
            if (eq <= 0) continue;
            if (!result.TryGetValue(section, out var values))
            {
                values = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
                result[section] = values;
            }
            // Split at the first '=': "a = b=c" gives key a and value b=c; a repeated key keeps
            // its last value.
            values[line[..eq].Trim()] = line[(eq + 1)..].Trim();
        }
        return result;
    }

    public static string Value(Dictionary<string, Dictionary<string, string>> ini, string section, string key)
    {
        return ini.TryGetValue(section, out var values) && values.TryGetValue(key, out var value) ? value : "";
    }

    public static int Number(Dictionary<string, Dictionary<string, string>> ini, string section, string key)
    {
        return int.TryParse(Value(ini, section, key), out var n) ? n : 0;
    }
}
