/*
 * Loads an INI file into a list of lines, reads and writes single key values by section, and
 * writes the list back. Only lines that Set replaced, inserted or appended differ from the file.
 * FindSectionBounds returns the header index and the index of the next header, or the end of the
 * list, and Get and Set scan only the lines between. TryParseKey is the line parser that both use,
 * and section and key names match case-insensitively.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;

namespace AlveRex.Core;

/// <summary>
/// Minimal INI editor. Unlike anything resembling a general parser it preserves the file
/// line for line apart from the keys it changes.
/// </summary>
public sealed class IniDocument
{
    /// <summary>
    /// Holds every line of the file verbatim, including comments and blank lines. Set edits this
    /// list, and Save writes it unchanged otherwise.
    /// </summary>
    private readonly List<string> _lines;

    private IniDocument(IEnumerable<string> lines)
    {
        _lines = lines.ToList();
    }

    public static IniDocument Load(string path)
    {
        return new IniDocument(File.ReadAllLines(path));
    }

    public string? Get(string section, string key)
    {
        var bounds = FindSectionBounds(section);
        if (bounds is null)
        {
            return null;
        }

        // Returns the value of the first matching key in the first matching section. Comment lines
        // and lines without a key are ignored.
        for (var i = bounds.Value.Start + 1; i < bounds.Value.End; i++)
        {
            if (TryParseKey(_lines[i], out var name, out var value) &&
                name.Equals(key, StringComparison.OrdinalIgnoreCase))
            {
                return value;
            }
        }

        return null;
    }

    /// <summary>
    /// Finds the first section whose name contains the given fragment.
    /// </summary>
    public string? FindSectionContaining(string fragment)
    {
        if (string.IsNullOrWhiteSpace(fragment))
        {
            return null;
        }

        foreach (var raw in _lines)
        {
            var line = raw.Trim();
            // A header needs at least three characters, as in "[x]", so "[]" is skipped.
            if (line.Length < 3 || !line.StartsWith('[') || !line.EndsWith(']'))
            {
                continue;
            }

            var name = line[1..^1].Trim();
            // The returned name is the text between the brackets, trimmed, with the file's own
            // casing. For example, the fragment "disp" finds "Display" in "[Display]".
            if (name.Contains(fragment, StringComparison.OrdinalIgnoreCase))
            {
                return name;
            }
        }

        return null;
    }

    public void Set(string section, string key, string value)
    {
        var bounds = FindSectionBounds(section);
        if (bounds is null)
        {
            // A missing section is appended at the end of the file. A blank separator line is
            // added first unless the file is empty or already ends with a blank line.
            if (_lines.Count > 0 && !string.IsNullOrWhiteSpace(_lines[^1]))
            {
                _lines.Add(string.Empty);
            }

            _lines.Add("[" + section + "]");
            _lines.Add(key + "=" + value);
            return;
        }

        for (var i = bounds.Value.Start + 1; i < bounds.Value.End; i++)
        {
            if (TryParseKey(_lines[i], out var name, out _) &&
                name.Equals(key, StringComparison.OrdinalIgnoreCase))
            {
                // The matched line is rewritten as key=value using the caller's spelling of the
                // key. Any spacing around the separator is lost.
                _lines[i] = key + "=" + value;
                return;
            }
        }

        // End is the index of the next header, so the new key lands just before it. That puts it
        // after any trailing comments or blank lines of the section.
        _lines.Insert(bounds.Value.End, key + "=" + value);
    }

    private (int Start, int End)? FindSectionBounds(string section)
    {
        var header = "[" + section + "]";
        var startIndex = -1;
        for (var i = 0; i < _lines.Count; i++)
        {
            var line = _lines[i].Trim();
            // Only the first header equal to the requested one counts. After that, any bracketed
            // line ends the section.
            if (startIndex < 0)
            {
                if (line.Equals(header, StringComparison.OrdinalIgnoreCase))
                {
                    startIndex = i;
                }

                continue;
            }

            if (line.StartsWith('[') && line.EndsWith(']'))
            {
                return (startIndex, i);
            }
        }

        // The last section runs to the end of the list.
        return startIndex < 0 ? null : (startIndex, _lines.Count);
    }

    private static bool TryParseKey(string line, out string key, out string value)
    {
        key = string.Empty;
        value = string.Empty;

        var trimmed = line.Trim();
        // Lines starting with ';' or '#' are comments and are never treated as keys.
        if (trimmed.Length == 0 || trimmed.StartsWith(';') || trimmed.StartsWith('#'))
        {
            return false;
        }

        var separator = trimmed.IndexOf('=');
        // A result of -1 means there is no '=', and 0 means an empty key, so both are rejected.
        // Only the first '=' splits the line: "x = a=b" gives key "x" and value "a=b".
        if (separator <= 0)
        {
            return false;
        }

        key = trimmed[..separator].Trim();
        value = trimmed[(separator + 1)..].Trim();
        return true;
    }

    public void Save(string path)
    {
        // The lines are written in full to a side file first and then copied over the target, so a
        // failed write leaves the original file untouched. The output is UTF-8 without a
        // byte-order mark.
        var temporary = path + ".alverex.tmp";
        File.WriteAllLines(temporary, _lines, new UTF8Encoding(encoderShouldEmitUTF8Identifier: false));
        File.Copy(temporary, path, overwrite: true);
        File.Delete(temporary);
    }
}
