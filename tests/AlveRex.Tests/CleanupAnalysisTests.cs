using AlveRex.Core;
using AlveRex.Models;

namespace AlveRex.Tests;

public class CleanupAnalysisTests
{
    [Fact]
    public void SizesArePrintedInTheUnitThatFitsThem()
    {
        // Lang.T picks the same language the formatter uses, so the expected text follows the
        // current language.
        Assert.Equal(Lang.T("512 Б", "512 B"), CleanupAnalysis.FormatBytes(512));
        Assert.Equal(Lang.T("300 МБ", "300 MB"), CleanupAnalysis.FormatBytes(300L * 1024 * 1024));
        // 1288490189 / 1024³ ≈ 1.2, formatted with the same culture, so the decimal separator
        // matches.
        Assert.Equal(Lang.T($"{1.2:0.0} ГБ", $"{1.2:0.0} GB"), CleanupAnalysis.FormatBytes(1288490189));
    }
}
