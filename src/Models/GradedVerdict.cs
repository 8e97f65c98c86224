/*
 * A verdict pairs a title, a connection grade, a summary and advice lines, and maps the grade to
 * localized wording and a display colour.
 */
using AlveRex.Core;


namespace AlveRex.Models;

public sealed record GradedVerdict(
    string Title,
    ConnectionGrade Grade,
    string Summary,
    IReadOnlyList<string> Advice)
{
    /// <summary>
    /// Excellent, Good and Fair are matched explicitly, and any other grade value reads as Poor.
    /// </summary>
    public string GradeText =>
        Grade == ConnectionGrade.Excellent ? Lang.T("Отлично", "Excellent") :
        Grade == ConnectionGrade.Good ? Lang.T("Хорошо", "Good") :
        Grade == ConnectionGrade.Fair ? Lang.T("Средне", "Fair") :
        Lang.T("Плохо", "Poor");

    public string GradeHex =>
        Grade == ConnectionGrade.Excellent ? "#55E6C1" :
        Grade == ConnectionGrade.Good ? "#A9B7FF" :
        Grade == ConnectionGrade.Fair ? "#FFD36B" :
        "#FF5F82";
}
