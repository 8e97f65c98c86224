using System;

namespace AlveRex.Core;

/// <summary>
/// Язык интерфейса. Каждая строка задаётся парой: <c>Lang.T("по-русски", "in English")</c>.
/// </summary>
public static class Lang
{
    public static bool IsEnglish { get; set; }

    /// <summary>
    /// Перевод готовой строки для текста, который собирается не через <see cref="T"/>.
    /// </summary>
    public static Func<string, string>? Translator { get; set; }

    public static string T(string ru, string en) => IsEnglish ? en : ru;

    /// <summary>
    /// Blank input is returned unchanged and null becomes empty; without a translator, or if it
    /// returns null, the original text is kept.
    /// </summary>
    public static string Phrase(string value)
    {
        if (string.IsNullOrWhiteSpace(value))
        {
            return value ?? string.Empty;
        }

        return Translator?.Invoke(value) ?? value;
    }
}
