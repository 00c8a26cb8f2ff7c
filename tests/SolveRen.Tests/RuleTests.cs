/*
 * Rule tests for two small pieces of logic. The first is the settings store: its defaults, how
 * enums are saved, and how it falls back when the file is damaged. The second is callsign display
 * and matching, which shortens a three-letter airline prefix to two letters.
 */
namespace SolveRen.Tests;

/// <summary>设置存取与呼号格式的规则。</summary>
public class RuleTests
{
    [Fact]
    public void SettingsStore_saves_enum_as_text_and_falls_back_to_defaults()
    {
        var s = TestHost.FreshSettings();
        // FreshSettings leaves no settings file behind, so the defaults below come from the code
        // and not from disk.
        Assert.False(File.Exists(SettingsStore.SettingsFile));
        Assert.Equal((PanelRole.Pfd, "dark"), (s.Role, s.ThemeMode));
        s.Role = PanelRole.Mfd; s.ThemeMode = "light";
        SettingsStore.Save(s);
        Assert.Contains("\"Role\": \"Mfd\"", File.ReadAllText(SettingsStore.SettingsFile));
        Assert.Equal((PanelRole.Mfd, "light"), (SettingsStore.Load().Role, SettingsStore.Load().ThemeMode));
        s.ThemeMode = "system";
        SettingsStore.Save(s);
        Assert.Equal("system", SettingsStore.Load().ThemeMode);
        // Saving twice must leave exactly one file in the settings folder, with no temporary or
        // backup copies.
        Assert.Equal(new[] { SettingsStore.SettingsFile }, Directory.GetFiles(SettingsStore.SettingsDirectory));
        // A truncated file and a JSON null must both load as defaults instead of throwing.
        foreach (var bad in new[] { "{ \"Role\": ", "null" })
        {
            File.WriteAllText(SettingsStore.SettingsFile, bad);
            Assert.Equal((PanelRole.Pfd, "dark"), (SettingsStore.Load().Role, SettingsStore.Load().ThemeMode));
        }
    }

    [Fact]
    public void CallsignFmt_displays_iata_and_matches_both_forms()
    {
        // A known three-letter prefix with a flight number is shown shortened. Lowercase and
        // spaces are normalised, an unknown prefix is kept as written, and a prefix alone is not
        // changed.
        Assert.Equal("CA1234", CallsignFmt.Display("CCA1234"));
        Assert.Equal("CA1234", CallsignFmt.Display("cca 1234"));
        Assert.Equal("XYZ123", CallsignFmt.Display("XYZ123"));
        Assert.Equal("CCA", CallsignFmt.Display("CCA"));
        // Both forms of the same flight match. A different number does not, and empty input never
        // matches, not even against another empty string.
        Assert.True(CallsignFmt.Matches("CCA1234", "CCA1234"));
        Assert.True(CallsignFmt.Matches("CCA1234", "CA1234"));
        Assert.False(CallsignFmt.Matches("CCA1234", "CA123"));
        Assert.False(CallsignFmt.Matches("CCA1234", ""));
        Assert.False(CallsignFmt.Matches("", ""));
    }
}
