/*
 * Describes one keyboard key or mouse button as a kind plus a numeric code, with a localized
 * display name and a validity check, both left out of JSON.
 */
using AlveRex.Core;
using System.Text.Json.Serialization;
using System.Windows.Input;

namespace AlveRex.Models;

public sealed record MicroMacroInput
{
    public MicroMacroInputKind Kind { get; set; }

    public int Code { get; set; }

    /// <summary>
    /// Mouse codes 1–5 name buttons, while keyboard codes go through the WPF virtual-key
    /// conversion, except 65549, which shows as Num Enter.
    /// </summary>
    [JsonIgnore]
    public string DisplayName =>
        Kind == MicroMacroInputKind.Mouse
            ? Code switch
            {
                1 => Lang.T("Левая кнопка мыши", "Left mouse button"),
                2 => Lang.T("Правая кнопка мыши", "Right mouse button"),
                3 => Lang.T("Средняя кнопка мыши", "Middle mouse button"),
                4 => Lang.T("Кнопка мыши X1", "Mouse button X1"),
                5 => Lang.T("Кнопка мыши X2", "Mouse button X2"),
                _ => Lang.T("Неизвестная кнопка", "Unknown button"),
            }
            : Code == 65549
            ? "Num Enter"
            : KeyInterop.KeyFromVirtualKey(Code).ToString();

    /// <summary>
    /// Keyboard accepts 8–254 except 16, 17 and 18, plus 65549; mouse accepts 1–5; any other kind
    /// is invalid.
    /// </summary>
    [JsonIgnore]
    public bool IsValid =>
        Kind == MicroMacroInputKind.Keyboard
            ? (Code is >= 8 and <= 254 and not 16 and not 17 and not 18)
                || Code == 65549
            : Kind == MicroMacroInputKind.Mouse && Code is >= 1 and <= 5;
}
