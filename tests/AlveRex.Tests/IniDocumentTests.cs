using AlveRex.Core;

namespace AlveRex.Tests;

public class IniDocumentTests
{
    [Fact]
    public void SetChangesOnlyTheKeyInItsSectionAndKeepsTheRestOfTheFile()
    {
        var path = Path.GetTempFileName();
        File.WriteAllLines(path,
        [
            "; Fortnite settings",
            "[/Script/FortniteGame.FortGameUserSettings]",
            "bUseVSync=True",
            "FrameRateLimit=0.000000",
            "[D3DRHIPreference]",
            "bUseVSync=Keep",
        ]);

        var ini = IniDocument.Load(path);
        // The key is replaced in its own section only; the same key under D3DRHIPreference is
        // untouched.
        ini.Set("/Script/FortniteGame.FortGameUserSettings", "bUseVSync", "False");
        // A new key goes to the end of its section, before the next header.
        ini.Set("/Script/FortniteGame.FortGameUserSettings", "bMotionBlur", "False");
        // A missing section is appended at the end of the file after a blank line.
        ini.Set("ScalabilityGroups", "sg.ShadowQuality", "0");
        ini.Save(path);

        var lines = File.ReadAllLines(path);
        Assert.Equal(
        [
            "; Fortnite settings",
            "[/Script/FortniteGame.FortGameUserSettings]",
            "bUseVSync=False",
            "FrameRateLimit=0.000000",
            "bMotionBlur=False",
            "[D3DRHIPreference]",
            "bUseVSync=Keep",
            "",
            "[ScalabilityGroups]",
            "sg.ShadowQuality=0",
        ], lines);
        var reread = IniDocument.Load(path);
        Assert.Equal("Keep", reread.Get("D3DRHIPreference", "bUseVSync"));
        // Keys belong to their section: FrameRateLimit exists only in the first one.
        Assert.Null(reread.Get("D3DRHIPreference", "FrameRateLimit"));
        // A part of a section name finds the full name.
        Assert.Equal("/Script/FortniteGame.FortGameUserSettings", reread.FindSectionContaining("FortGameUserSettings"));
        File.Delete(path);
    }
}
