using System;
using System.Linq;
using Xunit;
using static Game;

/// <summary>One test a job, each through the stand-in game as it loads and starts the plug-in.</summary>
public class JobTests
{
    [Fact]
    public void Startup_logs_the_title_and_version()
    {
        // Only the start of the assembly's full name is matched, so the culture and key token
        // after it can be anything.
        Assert.Contains("[LOG] [EngineRatioScanner] Version EngineRatioScanner, Version=1.0.0.0,", Run(""));
    }

    [Fact]
    public void InstallChecker_reports_only_copies_outside_the_plugins_folder()
    {
        // No popup appears while the plug-in sits only in SolraVanLibrary/Plugins/.
        Assert.DoesNotContain("[POPUP]", Run(""));

        string log = Run("", copy: "Other Mod");
        Assert.Contains("[POPUP] Incorrect EngineRatioScanner Installation\n", log);
        Assert.Contains("Incorrect path(s):\nGameData/Other Mod/EngineRatioScanner.dll\n[OK]", log);
        Assert.Contains("[LOG] Incorrect EngineRatioScanner Installation: ", log);
        // EndsWith proves that the logged path list is the run's last output.
        Assert.EndsWith("Incorrect path(s):\nGameData/Other Mod/EngineRatioScanner.dll\n", log);
    }

    [Fact]
    public void EngineRatioScanner_merges_equal_mixes_from_the_game_database()
    {
        // Part b is part a scaled by ten, so the two count as one mix that keeps a's numbers.
        string log = Run(Resources + Part("a", "LiquidFuel=0.9,Oxidizer=1.1") + Part("b", "LiquidFuel=9,Oxidizer=11"));
        Assert.Contains("Source: GameDatabase;", log);
        Assert.Contains("Mixture 1 (2 occurrences)\n", log);
        Assert.Contains("Stored fuel unit ratio: LiquidFuel=0.90 : Oxidizer=1.10\n", log);
        // 0.9 of 2.0 units is 45%, and equal unit volumes and densities give the same volume and
        // mass shares. 1000 L holds 200 units, and 45% of 200 is 90.
        Assert.Contains("Tank LiquidFuel: unit%=45.00; volume%=45.00; mass%=45.00; units/1000L=90.00\n", log);
        Assert.Contains("Tank Oxidizer: unit%=55.00; volume%=55.00; mass%=55.00; units/1000L=110.00\n", log);
        Assert.Contains("END scan: 2 engine parts; 2 mixture occurrences; 1 unique mixtures; 1 duplicates omitted; 0 warnings.", log);
    }

    [Fact]
    public void EngineRatioScanner_takes_part_configs_and_volumes_from_the_cache()
    {
        string variant(string oxidizer) => "MODULE\n{\nname = Modes\nMODE\n{\n"
            + Propellants("LiquidFuel=1,Oxidizer=" + oxidizer) + "}\n}\n";
        string cache = "UrlConfig\n{\nparentUrl = Test/Test\n" + Part("a", "LiquidFuel=1,Oxidizer=1", variant("3"))
            + "}\nUrlConfig\n{\nparentUrl = Test/Test\nRESOURCE_DEFINITION\n{\nname = LiquidFuel\nvolume = 7\n}\n}\n";
        // The cache's part a, whose variant has Oxidizer=3, wins over Test.cfg's Oxidizer=2. Part
        // b is absent from the cache text.
        string log = Run(Resources + Part("a", "LiquidFuel=1,Oxidizer=1", variant("2")) + Part("b", "LiquidFuel=1"), cache);
        Assert.Contains("Source: ModuleManager.ConfigCache;", log);
        Assert.Contains("Stored fuel unit ratio: LiquidFuel=1.00 : Oxidizer=3.00\n", log);
        Assert.DoesNotContain("Oxidizer=2.00", log);
        Assert.Contains("LiquidFuel: 7 L/unit;", log);
        // The cache text gives Oxidizer no volume, so its 5 L is reported as a fallback.
        Assert.Contains("Oxidizer: 5 L/unit (fallback);", log);
        Assert.Contains("[WRN] [FuelSwitchConfigurator:EngineRatios] b (T): cannot uniquely locate part config; variants not scanned.", log);
    }

    [Fact]
    public void EngineRatioScanner_publishes_Ratios_when_ready()
    {
        string root = Write(Resources + Part("a", "LiquidFuel=0.9,Oxidizer=1.1") + Part("b", "Unknown=2"));
        // Runs in this process so that the static results below can be read.
        Assert.Equal(0, Program.Main(new[] { root }));
        System.IO.Directory.Delete(root, true);

        Assert.True(EngineRatioScanner.EngineRatioScanner.IsReady);
        var ratios = EngineRatioScanner.EngineRatioScanner.Ratios;
        Assert.Equal(new[] { "LiquidFuel 0.90 : Oxidizer 1.10", "Unknown 2.00" }, new[] { ratios[0].Label, ratios[1].Label });
        Assert.Equal(1, ratios[0].Occurrences);
        EngineRatioScanner.EngineRatioScanner.TankResource fuel = ratios[0].Resources[0];
        Assert.Equal(new[] { 0.45, 0.45, 0.45, 90 }, new[] { fuel.UnitFraction, fuel.VolumeFraction, fuel.MassFraction, fuel.UnitsPer1000Liters }.Select(f => Math.Round(f, 4)));
        // Unknown has no RESOURCE_DEFINITION, so its mass share cannot be found.
        Assert.False(ratios[1].Resources[0].DensityKnown);
        Assert.Equal(double.NaN, ratios[1].Resources[0].MassFraction);
    }
}
