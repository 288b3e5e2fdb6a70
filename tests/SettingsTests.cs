/*
 * Checks that the first load writes a commented config with every default, and that a later load
 * reads hand edits, clamping an out-of-range value and saving it back.
 */
using System.IO;
using Xunit;

namespace EltaLia.Tests;

public class SettingsTests
{
    [Fact]
    public void TheFirstLoadWritesEveryKeyAndALaterLoadReadsTheEditedFile()
    {
        using var host = new Host();
        string text = File.ReadAllText(host.ConfigFile);
        foreach (string section in new[] { "[Nunchuck]", "[Scythe]", "[Katana]" }) Assert.Contains(section, text);
        Assert.Contains("MaxDamage = 200", text);
        Assert.Contains("# Default value: 0.35", text);
        Assert.Contains("# Acceptable value range: From 1 to 5000", text);
        Assert.Contains("WaveFriendlyFire = False", text);
        Assert.Contains("EdgeRoll = 0", text);
        // Counts lines that start with a key and " = ", so "#" comment lines are skipped; 50 is
        // every key.
        Assert.Equal(50, System.Text.RegularExpressions.Regex.Matches(text, @"(?m)^\w+ = ").Count);

        File.WriteAllText(host.ConfigFile, text.Replace("MaxDamage = 200", "MaxDamage = 99999").Replace("Damage = 150", "Damage = 90"));
        host.Load();
        // The edited 99999 is read back as 5000, and the file is rewritten with it.
        Assert.Equal(5000, Settings.NunchuckMaxDamage.Value);
        Assert.Equal(90, Settings.ScytheDamage.Value);
        Assert.Contains("MaxDamage = 5000", File.ReadAllText(host.ConfigFile));
    }
}
