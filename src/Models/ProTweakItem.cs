namespace AlveRex.Models;

/// <summary>Один известный твик: что делает, насколько он подходит железу и риска для ПК.</summary>
public sealed class ProTweakItem : Core.ObservableObject
{
    /// <summary>Язык интерфейса задаётся из страницы; по умолчанию — русский.</summary>
    public static bool UseEnglish { get; set; }

    public required string Id { get; init; }
    public required string CategoryId { get; init; }
    public required string Title { get; init; }
    public required string Description { get; init; }

    /// <summary>
    /// Null makes the item a direct action; see IsDirectAction.
    /// </summary>
    public string? Route { get; init; }

    /// <summary>Заготовка под англоязычный вариант — показывается, когда выбран английский язык.</summary>
    public string? TitleEn { get; set; }
    public string? DescriptionEn { get; set; }

    /// <summary>Английский заголовок при переключённом языке; иначе — русский.</summary>
    public string DisplayTitle => UseEnglish && !string.IsNullOrWhiteSpace(TitleEn) ? TitleEn! : Title;

    /// <summary>Английское описание при переключённом языке; иначе — русское.</summary>
    public string DisplayDescription => UseEnglish && !string.IsNullOrWhiteSpace(DescriptionEn)
        ? DescriptionEn! : Description;
    public ProRiskLevel Risk { get; init; }

    /// <summary>
    /// Items with a route are navigation entries rather than direct actions, so they can never
    /// become available or selected.
    /// </summary>
    public bool IsDirectAction => Route is null;
    public bool RequiresRestart { get; init; }

    /// <summary>Входит в пресет «База» — безопасный минимум под любое железо.</summary>
    public bool BasePreset { get; init; }

    /// <summary>«Оптимум» — то, что даёт заметный прирост без заметных побочек.</summary>
    public bool OptimalPreset { get; init; }

    /// <summary>«Максимум» — больше FPS, но с компромиссом по энергопотреблению/стабильности.</summary>
    public bool MaximumPreset { get; init; }

    /// <summary>«Экстрим» — максимум производительности с заметным ростом нагрева; только на сильном железе.</summary>
    public bool ExtremePreset { get; init; }

    /// <summary>Входит в пресет «Сеть» — снижение задержки ввода и сети.</summary>
    public bool NetworkPreset { get; init; }

    /// <summary>Обработчик: вернуть причину блокировки под это железо или null, если подходит.</summary>
    public Func<HardwareProfile, string?>? HardwareGate { get; init; }

    /// <summary>Причина, почему твика нет под это железо. Строка же обработчика: «Нет спец-твиков AMD — найден не Ryzen». Выбрать и применить такое нельзя.</summary>
    public string? BlockedReason
    {
        get => _blockedReason;
        set
        {
            // Stop when the reason is unchanged so IsAvailable is not re-raised and selection is
            // not touched.
            if (!SetProperty(ref _blockedReason, value)) return;
            OnPropertyChanged(nameof(IsAvailable));
            // Any non-null reason forces the item out of the selection, so a blocked tweak never
            // stays selected.
            if (value is not null) IsSelected = false;
        }
    }

    /// <summary>
    /// Kept empty rather than null so the getter's fallback covers both the initial and reset
    /// state.
    /// </summary>
    private string _stateText = "";

    private string? _blockedReason;

    /// <summary>Можно ли применить под это железо.</summary>
    public bool IsAvailable => _blockedReason is null && IsDirectAction;

    private bool _isSelected;

    public bool IsSelected
    {
        get => _isSelected;
        // Selection is refused while unavailable: assigning true to a blocked or routed item
        // stores false.
        set => SetProperty(ref _isSelected, IsAvailable && value);
    }

    /// <summary>«Не применено» / «Уже применено · можно изменить» / «Только чтение · уже настроено».</summary>
    public string StateText
    {
        // An empty stored text means no state has been reported yet, so the localized "not
        // applied" text is shown.
        get => string.IsNullOrEmpty(_stateText) ? Core.Lang.T("Не применено", "Not applied") : _stateText;

        set => SetProperty(ref _stateText, value);
    }

    private bool _isApplied;
    public bool IsApplied
    {
        get => _isApplied;
        set => SetProperty(ref _isApplied, value);
    }

    /// <summary>
    /// Any risk value outside the three named levels is labelled experimental in both languages.
    /// </summary>
    public string RiskText => UseEnglish
        ? (Risk switch
    {
        ProRiskLevel.Low => "LOW RISK",
        ProRiskLevel.Medium => "MEDIUM RISK",
        ProRiskLevel.High => "HIGH RISK",
        _ => "EXPERIMENTAL",
    })
        : (Risk switch
    {
        ProRiskLevel.Low => "НИЗКИЙ РИСК",
        ProRiskLevel.Medium => "СРЕДНИЙ РИСК",
        ProRiskLevel.High => "ВЫСОКИЙ РИСК",
        _ => "ЭКСПЕРИМЕНТ",
    });

    /// <summary>
    /// Leading separator lets this be appended straight after other text; empty when no restart is
    /// needed.
    /// </summary>
    public string RestartText => RequiresRestart
        ? (UseEnglish ? " · restart" : " · перезапуск")
        : string.Empty;
}
